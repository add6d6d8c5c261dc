/*
 * Edits a multi-line keyword list, prefilled from the MORE_KEY config value. Confirming requires
 * at least one non-blank line, saves the text back to MORE_KEY, and exposes it through keyStr with
 * isOK set. While the user types, returnTextChanged rewrites the number between the brackets of
 * the label placed just before the text box.
 */
using System.Windows;
using System.Windows.Controls;

namespace SolvaRen.Win
{
    /// <summary>
    /// MoreKeyQuery.xaml 的交互逻辑
    /// </summary>
    public partial class MoreKeyQuery : Window
    {
        public bool isOK = false;
        public string keyStr = "";

        public MoreKeyQuery()
        {
            InitializeComponent();

            keyText.Text = Util.Tool.getConfig("MORE_KEY");
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            string text = keyText.Text;
            // One keyword per line; blank lines are not counted, so "a\r\n\r\nb\r\n" gives 2.
            int keyCount = Util.Tool.splitLines(text).Count;

            if (keyCount <= 0)
            {
                MessageBox.Show("请正确输入搜索关键词", "提示");
                return;
            }

            // The raw text is saved with its blank lines, so the next opening restores it exactly
            // as typed.
            Util.Tool.saveConfig("MORE_KEY", keyText.Text);

            isOK = true;
            keyStr = keyText.Text;
            this.Close();
        }

        private void returnTextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            string text = textBox.Text;
            int keyCount = Util.Tool.splitLines(text).Count;
            StackPanel stackPanel = (StackPanel)textBox.Parent;
            int index = stackPanel.Children.IndexOf(textBox);
            Label label = (Label)stackPanel.Children[index - 1];
            string content = label.Content.ToString();
            // This keeps the text before the first '[' and after the first ']', so "Keys[3]" with
            // five lines becomes "Keys[5]"; the label needs both brackets.
            string conStr1 = content.Split('[')[0];
            string conStr2 = content.Split(']')[1];
            label.Content = string.Format("{0}[{1}]{2}", conStr1, keyCount, conStr2);
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
