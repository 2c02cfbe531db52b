/*
 * Toolbar code-behind that only loads its XAML-defined content.
 */
namespace ZENSANIA.DebugLauncher.Views.Main
{
    public partial class Toolbar
    {
        public Toolbar()
        {
            InitializeComponent();
        }
    }
}
