/*
 * Fills a tip dialog from the parameters it opens with: the message, the success and confirmation
 * flags, and an optional title that otherwise stays 提示.
 */
using Prism.Services.Dialogs;

namespace TalleDex.ViewModels;

public class TipDialogViewModel : NormalDialogViewModel
{
    private string title = "提示";

    public override string Title => title;

    public string Message { get; private set; } = string.Empty;

    public bool IsSuccess { get; private set; }

    public bool IsConfirmation { get; private set; }

    public override void OnDialogOpened(IDialogParameters parameters)
    {
        base.OnDialogOpened(parameters);
        // A missing Title keeps the current value instead of clearing it.
        title = parameters.GetValue<string?>("Title") ?? title;
        Message = parameters.GetValue<string>("Message");
        IsSuccess = parameters.GetValue<bool>("IsSuccess");
        IsConfirmation = parameters.GetValue<bool>("IsConfirmation");
    }
}
