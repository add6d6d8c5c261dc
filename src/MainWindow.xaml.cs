using SolvaRen.PageView;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace SolvaRen
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        // 每个页面只创建一次，再次显示时沿用
        private Dictionary<string, Page> pages = new Dictionary<string, Page>();

        public MainWindow()
        {
            InitializeComponent();
            // 页面切换不留后退记录，已登录后不能退回加载页或登录页
            mainFrame.Navigated += (sender, e) => { while (mainFrame.CanGoBack) mainFrame.RemoveBackEntry(); };
            changePage("login");
        }

        public void changePage(string name)
        {
            if (!pages.ContainsKey(name))
            {
                switch (name)
                {
                    case "login":
                        pages[name] = new LoginPage(this);
                        break;
                    case "regiter":
                        pages[name] = new RegiterPage(this);
                        break;
                    case "forget":
                        pages[name] = new ForgetPage(this);
                        break;
                    case "mainMenu":
                        pages[name] = new MainMenuPage(this);
                        break;
                    default:
                        pages[name] = new Page { Content = new TextBlock { Text = "加载中，请稍候...", FontSize = 16, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
                        break;
                }
            }
            mainFrame.Navigate(pages[name]);
        }
    }
}
