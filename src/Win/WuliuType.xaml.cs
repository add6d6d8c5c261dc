using SolvaRen.Util;
using System.Windows;
using System.Windows.Controls;

namespace SolvaRen.Win
{
    /// <summary>
    /// WuliuType.xaml 的交互逻辑：按快递公司设置判断物流类型的关键词
    /// </summary>
    public partial class WuliuType : Window
    {
        /// <summary>
        /// Read by the caller after the dialog closes. It is true only when the keys were saved,
        /// not when the window was closed by the other button or the frame.
        /// </summary>
        public bool isOK = false;
        private string company;

        public WuliuType(string company)
        {
            InitializeComponent();
            this.company = company;
            companyLabel.Content = "快递公司：" + company;
            key0.Text = Tool.getWuliuKey(company, 0);
            key1.Text = Tool.getWuliuKey(company, 1);
            key2.Text = Tool.getWuliuKey(company, 2);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The box order must match the indexes 0 to 2 the constructor loads, so each box saves
            // back to the key it was read from.
            TextBox[] boxes = { key0, key1, key2 };
            for (int i = 0; i < boxes.Length; i++)
            {
                Tool.saveConfig(Tool.wuliuKeyName(company, i), boxes[i].Text);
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
