using System.Windows.Controls;

namespace ZENSANIA.DebugLauncher.Views.Main
{
    /// <summary>
    /// Interaction logic for Versions.xaml
    /// </summary>
    public partial class Versions : UserControl
    {
        /// <summary>
        /// Code-behind only loads the markup; the version list has no logic here.
        /// </summary>
        public Versions()
        {
            InitializeComponent();
        }
    }
}
