// Stands in for Prism's IDialogService.
using System;

namespace Prism.Services.Dialogs;

public interface IDialogService
{
    void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback);
}
