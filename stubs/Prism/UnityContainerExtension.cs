// Stands in for Prism's Unity container extension: hands resolution on to the Unity package.
using Prism.Ioc;
using Prism.Services.Dialogs;
using Unity;

namespace Prism.Unity;

public class UnityContainerExtension : IContainerProvider, IContainerRegistry
{
    private readonly IUnityContainer container = new UnityContainer();

    public UnityContainerExtension()
    {
        container.RegisterInstance<IContainerProvider>(this);
        container.RegisterSingleton<IDialogService, DialogService>();
    }

    public T Resolve<T>() => container.Resolve<T>();

    public void RegisterSingleton<T>() => container.RegisterSingleton<T>();

    public void RegisterDialog<TView, TViewModel>() where TViewModel : IDialogAware
    {
        // Prism links the view model through its view-model locator, not through a named
        // registration like this one.
        container.RegisterType<object, TView>(typeof(TView).Name);
        container.RegisterType<IDialogAware, TViewModel>(typeof(TView).Name);
    }
}
