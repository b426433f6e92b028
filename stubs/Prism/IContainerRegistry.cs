// Stands in for Prism's IContainerRegistry; a dialog is registered under its view's type name.
using Prism.Services.Dialogs;

namespace Prism.Ioc;

public interface IContainerRegistry
{
    void RegisterSingleton<T>();

    void RegisterDialog<TView, TViewModel>() where TViewModel : IDialogAware;
}
