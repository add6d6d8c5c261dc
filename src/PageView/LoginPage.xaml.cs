/*
 * Login page that restores remembered credentials and runs the sign-in sequence off the UI thread.
 * The constructor fills the username and, if remembered, the password decrypted for the current
 * Windows user, then loads the side texts. checkLogin shows the loading page, saves the remember
 * settings and starts loginTask on a new thread. loginTask calls login, then getUserInfo, then
 * getZhuZhuYunKey, then posts to the welcome URL. It returns to the login page at the first
 * failure and otherwise opens the main menu. The psw field is shared between UI handlers and that
 * thread.
 */
using Newtonsoft.Json.Linq;
using SolvaRen.API;
using SolvaRen.Util;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Input;

namespace SolvaRen.PageView
{
    /// <summary>
    /// LoginPage.xaml 的交互逻辑
    /// </summary>
    public partial class LoginPage : Page
    {
        private MainWindow parentWindows;

        /// <summary>
        /// Filled by the constructor and by every KeyUp in the password box; checkLogin and
        /// loginTask read this field, not the box.
        /// </summary>
        private string psw;
        private string username;

        public LoginPage(MainWindow parentWindows)
        {
            InitializeComponent();
            this.parentWindows = parentWindows;

            //绑定按钮
            regiterButton.Click += (s, e) => 
            {
                this.parentWindows.changePage("regiter");
            };

            //绑定按钮
            forgetPsw.Click += (s, e) => 
            {
                this.parentWindows.changePage("forget");
            };

            //绑定按钮
            loginButton.Click += (s, e) =>
            {
                checkLogin();
            };
            // REMENBER_PSW must parse as an int. The password is restored only when the flag is 1
            // and a stored value exists.
            if (int.Parse(Tool.getConfig("REMENBER_PSW")) == 1 && !Tool.getConfig("REMENBER_VALUE").Equals(""))
            {
                remenberButton.IsChecked = true;
                try
                {
                    //记住的密码按当前 Windows 用户加密保存；解不开时（如旧版存下的明文）留空，重新输入
                    pswTextBox.Password = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(Tool.getConfig("REMENBER_VALUE")), null, DataProtectionScope.CurrentUser));
                }
                catch (Exception)
                {

                }
                // Copied after the decrypt attempt, so clicking the login button works without any
                // key press; it is empty if decryption failed.
                psw = pswTextBox.Password;
            }
            usernameTextBox.Text = Tool.getConfig("REMENBER_USERNAME");

            //设置登录界面左右文本
            try
            {
                // Fetched synchronously while the page is built. Any failure leaves the text
                // blocks with their default content.
                string left = APIUtil.getConfigKeyRemark("登录界面左边内容");
                string right = APIUtil.getConfigKeyRemark("登录界面右边内容");
                textBlockLeft.Text = left;
                textBlockRight.Text = right;
            }
            catch(Exception)
            {

            }
        }

        /// <summary>
        /// Runs on a worker thread, so every message box and page change is sent back through
        /// Dispatcher.Invoke.
        /// </summary>
        public void loginTask()
        {
            JObject loginRes = APIUtil.login(username, psw);
            if (!(bool)loginRes["success"])
            {
                Dispatcher.Invoke(() =>
                {
                    System.Windows.MessageBox.Show(loginRes["message"].ToString(), "提示");
                    parentWindows.changePage("login");
                    pswTextBox.Password = "";
                });
                // Clears the shared password so a retry needs it typed again, matching the box
                // cleared just above.
                psw = "";
            }
            else
            {
                // The token is stored on APIUtil before the follow-up calls, which run strictly in
                // this order.
                APIUtil.token = loginRes["data"]["token"].ToString();
                if (!APIUtil.getUserInfo())
                {
                    Dispatcher.Invoke(() =>
                    {
                        System.Windows.MessageBox.Show("用户信息获取异常，请尝试重新登录", "提示");
                        parentWindows.changePage("login");
                    });
                }
                else if (!APIUtil.getZhuZhuYunKey())
                {
                    Dispatcher.Invoke(() =>
                    {
                        System.Windows.MessageBox.Show("用户三方信息获取异常", "提示");
                        parentWindows.changePage("login");
                    });
                }
                else
                {
                    // The login flags are set only after login, user info and key retrieval have
                    // all succeeded.
                    Common.needUpdateRate = true;
                    Common.login = true;
                    try
                    {
                        // The response is ignored; only an exception from the post counts as
                        // failure and returns to the login page.
                        string postUrl = Tool.getConfig("WELCOME_URL") + "?appid=" + Common.ZHUZHUYUN_APPID + "&outerid=" + Common.ZHUZHUYUN_OUTERID;
                        HttpUtil.Post(postUrl, new Dictionary<string, string>(), Common.cookie);
                    }
                    catch (Exception)
                    {
                        Dispatcher.Invoke(() =>
                        {
                            System.Windows.MessageBox.Show("网络异常", "提示");
                            parentWindows.changePage("login");
                        });
                        return;
                    }



                    Dispatcher.Invoke(() =>
                    {
                        parentWindows.changePage("mainMenu");
                    });
                }
            }
        }

        public void checkLogin()
        {
            // The loading page is shown first, before the worker thread starts.
            parentWindows.changePage("loadding");

            // The thread is created here but started last, so username and the saved settings are
            // in place before loginTask reads them.
            Thread thread = new Thread(loginTask);
            username = usernameTextBox.Text;
            if ((bool)remenberButton.IsChecked)
            {
                //记住密码
                Tool.saveConfig("REMENBER_PSW", "1");
                // psw ?? "" covers a password that was never typed. The bytes are encrypted for
                // the current Windows user and stored as Base64.
                Tool.saveConfig("REMENBER_VALUE", Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(psw ?? ""), null, DataProtectionScope.CurrentUser)));
            }
            else
            {
                Tool.saveConfig("REMENBER_PSW", "0");
                Tool.saveConfig("REMENBER_VALUE", "");
            }
            Tool.saveConfig("REMENBER_USERNAME", username);

            thread.Start();

        }

        /// <summary>
        /// Every key release copies the password into psw. Enter also submits, so pressing Enter
        /// logs in with the latest text.
        /// </summary>
        private void pswTextBox_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            { 
                psw = pswTextBox.Password;
                checkLogin();
            }
            else
            {
                psw = pswTextBox.Password;
            }
        }
    }
}
