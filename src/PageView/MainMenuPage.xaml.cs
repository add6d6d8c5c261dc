using System.Windows.Controls;

namespace SolvaRen.PageView
{
    public partial class MainMenuPage : Page
    {
        public MainMenuPage(MainWindow parentWindows)
        {
            InitializeComponent();
        }
    }
}
