/*
 * Code-behind for a user control whose only work is building its XAML-defined visual tree in the
 * constructor.
 */
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace ZENSANIA.DebugLauncher.Views.Main
{
    /// <summary>
    /// Interaction logic for Configurations.xaml
    /// </summary>
    public partial class Configurations : UserControl
    {
        public Configurations()
        {
            InitializeComponent();
        }
    }
}
