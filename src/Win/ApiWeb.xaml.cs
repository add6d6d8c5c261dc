/*
 * Shows a web view at the given URL and lets queryToken pull a token out of the page. Every 2
 * seconds queryToken asks the UI thread for the page HTML and takes the text after the first
 * "tokenV2=" (any case) up to the next double quote. Nothing here starts queryToken, and because
 * it sleeps and blocks until a token is found, it has to run off the UI thread.
 */
using System;
using System.Windows;

namespace SolvaRen.Win
{
    /// <summary>
    /// ApiWeb.xaml 的交互逻辑
    /// </summary>
    public partial class ApiWeb : Window
    {
        public ApiWeb(string url)
        {
            InitializeComponent();
            this.webView.Source = new Uri(url);
        }
        public string baiduToken = "";
        public string htmlStr = "";

        public void queryToken()
        {
            while (true)
            {
                System.Threading.Thread.Sleep(2000);
                try
                {
                    // The async lambda returns at its first await, so htmlStr is usually the
                    // previous poll's HTML. A failed script call is skipped like any failed poll.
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
                    if (arr.Length > 1)
                    {
                        var token = System.Text.RegularExpressions.Regex.Split(arr[1], "\"", System.Text.RegularExpressions.RegexOptions.IgnoreCase)[0];
                        // Only a token of 51 to 79 characters ends the loop; any other length
                        // keeps polling, with no limit on tries.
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

            // Close is sent to the UI thread because this method runs on another one.
            this.Dispatcher.Invoke(new Action(() =>
            {
                this.Close();
            }));
        }
    }
}
