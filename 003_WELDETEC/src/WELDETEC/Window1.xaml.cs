/*
 * Code-behind for a WPF window whose constructor only loads its XAML-defined content.
 */
using System.Windows;

namespace WELDETEC
{
    /// <summary>
    /// Window1.xaml 的交互逻辑
    /// </summary>
    public sealed partial class Window1 : Window
    {
        public Window1()
        {
            this.InitializeComponent();
        }
    }
}
