/*
 * Collects a remark. Confirm copies the text into remarkStr and sets isOK before closing; cancel
 * closes and leaves both at their defaults, which the caller checks after the window closes.
 */
using System.Windows;

namespace SolvaRen.Win
{
    /// <summary>
    /// OrderRemake.xaml 的交互逻辑
    /// </summary>
    public partial class OrderRemake : Window
    {
        public string remarkStr = "";
        public bool isOK = false;
        public OrderRemake()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            remarkStr = remarkText.Text;
            isOK = true;
            Close();
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
