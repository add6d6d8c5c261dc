/*
 * Displays a message text in a window whose title is supplied by the caller.
 */
using System.Windows;

namespace SolvaRen.Win
{
    /// <summary>
    /// OrderMessage.xaml 的交互逻辑
    /// </summary>
    public partial class OrderMessage : Window
    {
        public OrderMessage(string title,string msg)
        {
            InitializeComponent();
            Title = title;
            textBox.Text = msg;
        }
    }
}
