/*
 * Base view model for Prism dialogs: OK and Cancel commands go through Close, which raises
 * RequestClose with a button result so the dialog service can shut the dialog.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;

namespace TalleDex.ViewModels;

public abstract class NormalDialogViewModel : BindableBase, IDialogAware
{
    public abstract string Title { get; }

    public event Action<IDialogResult>? RequestClose;

    public DelegateCommand OKCommand => new(OK);

    public DelegateCommand CancelCommand => new(Cancel);

    public virtual bool CanCloseDialog()
    {
        return true;
    }

    public virtual void OnDialogOpened(IDialogParameters parameters)
    {

    }

    public virtual void OnDialogClosed()
    {
        
    }

    protected virtual void OK()
    {
        Close(ButtonResult.OK);
    }

    protected virtual void Cancel()
    {
        Close(ButtonResult.Cancel);
    }

    /// <summary>
    /// Parameters default to null, so a plain OK or Cancel returns a result that carries no data.
    /// </summary>
    protected void Close(ButtonResult result, IDialogParameters? parameters = null)
    {
        RequestClose?.Invoke(new DialogResult(result, parameters));
    }
}
