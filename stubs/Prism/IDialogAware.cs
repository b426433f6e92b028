// Stands in for Prism's IDialogAware.
using System;

namespace Prism.Services.Dialogs;

public interface IDialogAware
{
    string Title { get; }

    event Action<IDialogResult>? RequestClose;

    bool CanCloseDialog();

    void OnDialogOpened(IDialogParameters parameters);

    void OnDialogClosed();
}
