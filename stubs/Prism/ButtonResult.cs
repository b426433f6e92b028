// Stands in for Prism's ButtonResult.
namespace Prism.Services.Dialogs;

public enum ButtonResult
{
    None,
    OK,
    Cancel
}
