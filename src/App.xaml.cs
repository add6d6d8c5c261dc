using SolvaRen.API;
using SolvaRen.Util;
using System.Windows;

namespace SolvaRen
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // 首次读取配置时建好数据库
            APIUtil.comUrl = Tool.getConfig("SERVICE_URL");
            new MainWindow().Show();
        }
    }
}
