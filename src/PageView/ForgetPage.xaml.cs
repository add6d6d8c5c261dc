using SolvaRen.API;
using System.Windows;
using System.Windows.Controls;

namespace SolvaRen.PageView
{
    /// <summary>
    /// ForgetPage.xaml 的交互逻辑：验证手机后重置密码
    /// </summary>
    public partial class ForgetPage : Page
    {
        private MainWindow parentWindows;

        public ForgetPage(MainWindow parentWindows)
        {
            InitializeComponent();
            this.parentWindows = parentWindows;
            backButton.Click += (s, e) => back();
        }

        private void back()
        {
            parentWindows.changePage("login");
            getCodeButton.Content = "验证码";
            getCodeButton.IsEnabled = true;
        }

        private void getCodeButton_Click(object sender, RoutedEventArgs e)
        {
            var obj = APIUtil.forgetPhoneCode(phoneTextBox.Text);
            if (!(bool)obj["success"])
            {
                MessageBox.Show(obj["message"].ToString(), "提示");
                return;
            }
            getCodeButton.Content = "已发送";
            getCodeButton.IsEnabled = false;
        }

        private void forgetButton_Click(object sender, RoutedEventArgs e)
        {
            var obj = APIUtil.forget(codeTextBox.Text, phoneTextBox.Text, pswTextBox.Password);
            MessageBox.Show(obj["message"].ToString(), "提示");
            if ((bool)obj["success"])
            {
                back();
            }
        }
    }
}
