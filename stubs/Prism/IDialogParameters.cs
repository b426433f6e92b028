// Stands in for Prism's IDialogParameters.
namespace Prism.Services.Dialogs;

public interface IDialogParameters
{
    T GetValue<T>(string key);
}
