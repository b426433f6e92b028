/*
 * Code-behind that only loads the tip dialog's XAML; App pairs it with its view model.
 */
using System.Windows;
using System.Windows.Controls;

namespace TalleDex.Views
{
    /// <summary>
    /// TipDialogView.xaml 的交互逻辑
    /// </summary>
    public partial class TipDialogView : UserControl
    {
        public TipDialogView()
        {
            InitializeComponent();
        }
    }
}
