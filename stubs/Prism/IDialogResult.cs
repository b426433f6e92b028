// Stands in for Prism's IDialogResult.
namespace Prism.Services.Dialogs;

public interface IDialogResult
{
    ButtonResult Result { get; }
}
