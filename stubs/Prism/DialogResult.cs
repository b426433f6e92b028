// Stands in for Prism's DialogResult.
namespace Prism.Services.Dialogs;

public record DialogResult(ButtonResult Result, IDialogParameters? Parameters) : IDialogResult;
