/*
 * Asks for an amount. On confirm it parses the text, and keeps the window open with a warning
 * unless the text is a number above zero; otherwise it sets number and isOK and closes.
 */
using System;
using System.Windows;

namespace SolvaRen.Win
{
    /// <summary>
    /// PriceInput.xaml 的交互逻辑
    /// </summary>
    public partial class PriceInput : Window
    {
        public string remarkStr = "";
        public double number;
        public bool isOK = false;
        public PriceInput()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            remarkStr = remarkText.Text;
            try
            {
                // The text is trimmed first, so " 12.5 " yields 12.5, while "0", "-3" or "abc" is
                // refused.
                number = Convert.ToDouble(remarkStr.Trim());
                if (number <= 0) {
                    MessageBox.Show("请正确输入金额", "提示");
                    return;
                }
            } catch (Exception)
            {
                MessageBox.Show("请正确输入金额", "提示");
                return;
            }

            isOK = true;
            Close();
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
