/*
 * Password-change dialog whose fields bind to three properties; Save passes them to the main
 * window view model, shows any exception message as a warning, or on success shows a tip and
 * closes with OK.
 */
using Prism.Commands;
using Prism.Ioc;
using Prism.Services.Dialogs;
using System;
using System.Threading.Tasks;

namespace TalleDex.ViewModels;

public class PasswordDialogViewModel : NormalDialogViewModel
{
    private readonly IContainerProvider containerProvider;

    /// <summary>
    /// Backing fields start empty, not null, so boxes the user never edits reach ModifyPassword as
    /// empty strings.
    /// </summary>
    private string originalPassword = string.Empty;
    private string newPassword = string.Empty;
    private string confirmationPassword = string.Empty;

    public PasswordDialogViewModel(IContainerProvider containerProvider)
    {
        this.containerProvider = containerProvider;
    }

    public override string Title => "密码修改";

    public string OriginalPassword
    {
        get => originalPassword;
        set => SetProperty(ref originalPassword, value);
    }

    public string NewPassword
    {
        get => newPassword;
        set => SetProperty(ref newPassword, value);
    }

    public string ConfirmationPassword
    {
        get => confirmationPassword;
        set => SetProperty(ref confirmationPassword, value);
    }

    public DelegateCommand SaveCommand => new(() => Save());

    /// <summary>
    /// The dialog stays open after any exception so the user can correct input and retry; OK runs
    /// only once ModifyPassword finishes without throwing.
    /// </summary>
    private async Task Save()
    {
        // Resolved from the container each time Save runs.
        var mainWindowViewModel = containerProvider.Resolve<MainWindowViewModel>();
        try
        {
            await mainWindowViewModel.ModifyPassword(originalPassword, newPassword, confirmationPassword);
        }
        catch (Exception ex)
        {
            await mainWindowViewModel.ShowWarningTip(ex.Message);
            return;
        }
        await mainWindowViewModel.ShowTip("修改成功");
        OK();
    }

    public override void OnDialogOpened(IDialogParameters parameters)
    {
        base.OnDialogOpened(parameters);
    }
}
