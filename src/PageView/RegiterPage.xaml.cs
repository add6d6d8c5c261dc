/*
 * Registration page: one button sends a verification code to the entered phone number, another
 * submits code, phone and password, and success returns to the login page. All APIUtil calls run
 * synchronously on the UI thread.
 */
using SolvaRen.API;
using System.Windows;
using System.Windows.Controls;

namespace SolvaRen.PageView
{
    /// <summary>
    /// RegiterPage.xaml 的交互逻辑
    /// </summary>
    public partial class RegiterPage : Page
    {
        private MainWindow parentWindows;

        public RegiterPage(MainWindow parentWindows)
        {
            InitializeComponent();
            this.parentWindows = parentWindows;

            //绑定返回按钮
            backButton.Click += (s, e) => 
            {
                this.parentWindows.changePage("login");
                // Resets the code button so a new code can be requested the next time the page is
                // shown.
                getCodeButton.Content = "验证码";
                getCodeButton.IsEnabled = true;
            };

        }

        private void getCodeButton_Click(object sender, RoutedEventArgs e)
        {
            // The button is disabled only on success, so a failed request can be retried at once.
            var obj = APIUtil.registerPhoneCode(phoneTextBox.Text);
            if (!(bool)obj["success"])
            {
                System.Windows.MessageBox.Show(obj["message"].ToString(), "提示");
            }
            else
            {
                getCodeButton.Content = "已发送";
                getCodeButton.IsEnabled = false;
            }

        }

        private void regiterButton_Click(object sender, RoutedEventArgs e)
        {
            var obj = APIUtil.register(codeTextBox.Text, phoneTextBox.Text, pswTextBox.Password);
            // The server message is shown on both outcomes. Only success switches to the login
            // page and re-enables the code button.
            System.Windows.MessageBox.Show(obj["message"].ToString(), "提示");
            if (!(bool)obj["success"])
            {
            }
            else
            {
                parentWindows.changePage("login");
                getCodeButton.Content = "验证码";
                getCodeButton.IsEnabled = true;
            }
        }

    }
}
