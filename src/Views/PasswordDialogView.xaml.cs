/*
 * Code-behind that only loads the password dialog's XAML; App pairs it with its view model.
 */
using System.Windows;
using System.Windows.Controls;

namespace TalleDex.Views
{
    /// <summary>
    /// PasswordDialogView.xaml 的交互逻辑
    /// </summary>
    public partial class PasswordDialogView : UserControl
    {
        public PasswordDialogView()
        {
            InitializeComponent();
        }
    }
}
