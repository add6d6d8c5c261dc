using System;
using System.Windows;

namespace SolvaRen.Win
{
    /// <summary>
    /// SpiderWeb.xaml 的交互逻辑
    /// </summary>
    public partial class SpiderWeb : Window
    {
        /// <summary>
        /// The polling runs on its own thread so the window stays responsive while the page loads.
        /// </summary>
        public SpiderWeb()
        {
            InitializeComponent();
            System.Threading.Thread thread = new System.Threading.Thread(new System.Threading.ThreadStart(this.queryToken));
            // A background thread, so that polling never keeps the process alive once the window is gone.
            thread.IsBackground = true;
            thread.Start();
        }
        public string baiduToken = "";
        public string htmlStr = "";

        public void queryToken()
        {
            while (true) {
                System.Threading.Thread.Sleep(2000);
                try
                {
                    // Invoke returns once the script call starts; htmlStr is filled in a later
                    // pass. The script result is a JSON string, decoded here; a failed call is
                    // skipped like any failed pass.
                    this.Dispatcher.Invoke(new Action(async () => {
                        try
                        {
                            var result = await this.webView.ExecuteScriptAsync("document.documentElement.outerHTML");
                            htmlStr = Newtonsoft.Json.JsonConvert.DeserializeObject<string>(result);
                        }
                        catch {
                        }
                    }));
                    var arr = System.Text.RegularExpressions.Regex.Split(htmlStr, "tokenV2=", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    if (arr.Length > 1) {
                        var token = System.Text.RegularExpressions.Regex.Split(arr[1], "\"", System.Text.RegularExpressions.RegexOptions.IgnoreCase)[0];
                        // The length bounds skip partial or unrelated matches; polling continues
                        // until one fits.
                        if (token.Length > 50 && token.Length<80)
                        {
                            this.baiduToken = token;
                            break;
                        }
                    }
                }
                catch {
                }
            }
            Console.WriteLine(this.baiduToken);

            // Closing must happen on the UI thread, since this runs on the background thread.
            this.Dispatcher.Invoke(new Action(() =>
            {
                this.Close();
            }));
        }
    }
}
