// Stands in for Prism's DialogService: shows a registered dialog view modally over the main window.
using System;
using System.Windows;
using Unity;

namespace Prism.Services.Dialogs;

public class DialogService : IDialogService
{
    private readonly IUnityContainer container;

    public DialogService(IUnityContainer container)
    {
        this.container = container;
    }

    public void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback)
    {
        var view = (FrameworkElement)container.Resolve<object>(name);
        var viewModel = container.Resolve<IDialogAware>(name);
        viewModel.OnDialogOpened(parameters);
        view.DataContext = viewModel;
        var window = new Window
        {
            Content = view,
            Title = viewModel.Title,
            Owner = Application.Current.MainWindow,
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        IDialogResult result = new DialogResult(ButtonResult.None, null);
        viewModel.RequestClose += closeResult =>
        {
            if (viewModel.CanCloseDialog())
            {
                result = closeResult;
                window.Close();
            }
        };
        // Unlike Prism, whose dialog window cancels a title-bar close when CanCloseDialog refuses,
        // this stub checks CanCloseDialog only on RequestClose.
        window.ShowDialog();
        viewModel.OnDialogClosed();
        callback(result);
    }
}
