/*
 * Edits rule settings kept per template as one JSON text in the SQLite table rule_config, where
 * the row id is the position of the template in the company list. The constructor restores the
 * last saved position from the RULE_INDEX config value and loads that row into the text boxes, and
 * later list changes reload through selectedChange. Button_Click checks the numbers, asks for
 * confirmation and writes the boxes back as JSON to the same row. Button_Click_1 and
 * Button_Click_2 copy the boxes to and from a Base64 code text without touching the database.
 */
using System.Data;
using System.Windows;
using System.Windows.Controls;
using SolvaRen.Util;
using Newtonsoft.Json.Linq;

namespace SolvaRen.Win
{
    /// <summary>
    /// Rule.xaml 的交互逻辑
    /// </summary>
    public partial class Rule : Window
    {

        public Rule()
        {
            InitializeComponent();
            // Setting SelectedIndex here raises SelectionChanged while loaded is still false, so
            // the handler does nothing and the explicit selectedChange call below does the first
            // load. A missing or non-numeric RULE_INDEX makes int.Parse throw out of the
            // constructor.
            this.company.SelectedIndex = int.Parse(Tool.getConfig("RULE_INDEX"));
            this.loaded = true;
            this.selectedChange();
        }

        /// <summary>
        /// Stays false until the constructor has set the first selection, which keeps
        /// company_SelectionChanged from loading before the constructor is done.
        /// </summary>
        bool loaded = false;

        public void selectedChange() {

            int id = this.company.SelectedIndex;
            // The row id equals the list position, so rows must exist for ids 0 upward; with no
            // matching row, Rows[0] throws.
            DataTable dt = SQLite.GetDataTable(string.Format("SELECT * FROM rule_config WHERE id = {0};", id));
            string content = dt.Rows[0]["content"].ToString();
            // An empty content falls back to these defaults, written with single quotes, which
            // JObject.Parse accepts; they hold no cuofen_time, so the fallback below sets 20.
            if (content == null || content.Equals("")) {
                content = @"{
                        'delay_stop_time':48,
                        'delay_zhongzhuan_1model':'',
                        'delay_zhongzhuan_2model':'',
                        'delay_zhongzhuan_time':24,
                        'delay_paisong_1model':'',
                        'delay_paisong_2model':'',
                        'delay_paisong_time':24,
                        'cuofen_model':'',
                        'cuofen_count':2
                    }";
            }

            JObject jo = JObject.Parse(content);

            // Each key read outside the try must exist: a missing key gives null and ToString
            // throws, which nothing in this method catches.
            this.stop_time.Text = jo["delay_stop_time"].ToString();
            this.paisong_in.Text = jo["delay_paisong_1model"].ToString();
            this.paisong_out.Text = jo["delay_paisong_2model"].ToString();
            this.paisong_time.Text = jo ["delay_paisong_time"].ToString();
            this.zhongzhuan_in.Text = jo["delay_zhongzhuan_1model"].ToString();
            this.zhongzhuan_out.Text = jo["delay_zhongzhuan_2model"].ToString();
            this.zhongzhuan_time.Text = jo["delay_zhongzhuan_time"].ToString();
            this.cuofen_key.Text = jo["cuofen_model"].ToString();
            try
            {
                // cuofen_time alone may be absent, as in the defaults; the null access throws and
                // the catch shows 20.
                this.cuofen_time.Text = jo["cuofen_time"].ToString();
            }
            catch {
                this.cuofen_time.Text = "20";
            }
            this.cuofen_count.Text = jo["cuofen_count"].ToString();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // These four boxes must hold integers; the parsed values are discarded and the text is
            // stored as typed, minus spaces.
            try
            {
                int.Parse(this.zhongzhuan_time.Text);
                int.Parse(this.paisong_time.Text);
                int.Parse(this.stop_time.Text);
                int.Parse(this.cuofen_time.Text);
            }
            catch {
                MessageBox.Show("请正确输入数值","提示");
                return;
            }

            // Cancel leaves both the database and RULE_INDEX unchanged; the name shown is the
            // Content of the selected ListBoxItem.
            if (MessageBox.Show(string.Format("确认将配置保存到【{0}】模板？", (this.company.SelectedValue as ListBoxItem).Content), "提示", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            {
                return;
            }
            else
            { //保存
                // Stored so the next Rule window opens on this template.
                Tool.saveConfig("RULE_INDEX", this.company.SelectedIndex + "");

                int id = this.company.SelectedIndex;
                JObject jo = new JObject();

                // Spaces are stripped from every value except cuofen_model, and all values are
                // stored as strings, so 48 is saved as "48"; selectedChange reads them back the
                // same way.
                jo["delay_stop_time"] = this.stop_time.Text.Replace(" ","");
                jo["delay_paisong_1model"] = this.paisong_in.Text.Replace(" ", "");
                jo["delay_paisong_2model"] = this.paisong_out.Text.Replace(" ", "");
                jo["delay_paisong_time"] = this.paisong_time.Text.Replace(" ", "");
                jo["delay_zhongzhuan_1model"] = this.zhongzhuan_in.Text.Replace(" ", "");
                jo["delay_zhongzhuan_2model"] = this.zhongzhuan_out.Text.Replace(" ", "");
                jo["delay_zhongzhuan_time"] = this.zhongzhuan_time.Text.Replace(" ", "");
                jo["cuofen_model"] = this.cuofen_key.Text;
                jo["cuofen_time"] = this.cuofen_time.Text.Replace(" ", "");
                jo["cuofen_count"] = this.cuofen_count.Text.Replace(" ", "");

                // Single quotes in the JSON are doubled so it fits the SQL string literal; the row
                // must already exist, since an UPDATE with no matching id changes nothing.
                SQLite.ExecuteSql(string.Format("UPDATE 'rule_config' SET content = '{0}' WHERE id = {1};", jo.ToString().Replace("'", "''"), id));
                this.Close();
            }
        }

        /// <summary>
        /// Keeps a count in the label just before the box in its StackPanel in step with the number
        /// of lines in the box.
        /// </summary>
        private void returnTextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            string text = textBox.Text;
            string[] spArr = text.Split('\n');
            int count = spArr.Length;
            // A trailing newline adds an empty last piece that is not counted: "a", newline, "b",
            // newline splits into three pieces and counts 2, and an empty box counts 0.
            if (spArr[spArr.Length - 1].Equals("")) count--;

            StackPanel sp0 = ((StackPanel)textBox.Parent);
            int index = sp0.Children.IndexOf(textBox);

            Label label = ((Label)sp0.Children[index - 1]);
            string srcText = label.Content.ToString();
            // The label must contain '[' and ']': for Name[5]: with count 2, str1 is Name, str2 is
            // the text after the first ']' up to any next ']', and the result is Name[2]:. Without
            // ']', indexing [1] throws.
            string str1 = srcText.Split('[')[0];
            string str2 = srcText.Split(']')[1];

            label.Content = string.Format("{0}[{1}]{2}", str1, count, str2);
        }


        private void company_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.loaded)
            {
                this.selectedChange();
            }
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            // Builds the same JSON as Button_Click, but with no number check and no confirmation.
            JObject jo = new JObject ();
            jo["delay_stop_time"] = this.stop_time.Text.Replace(" ", "");
            jo["delay_paisong_1model"] = this.paisong_in.Text.Replace(" ", "");
            jo["delay_paisong_2model"] = this.paisong_out.Text.Replace(" ", "");
            jo["delay_paisong_time"] = this.paisong_time.Text.Replace(" ", "");
            jo["delay_zhongzhuan_1model"] = this.zhongzhuan_in.Text.Replace(" ", "");
            jo["delay_zhongzhuan_2model"] = this.zhongzhuan_out.Text.Replace(" ", "");
            jo["delay_zhongzhuan_time"] = this.zhongzhuan_time.Text.Replace(" ", "");
            jo["cuofen_model"] = this.cuofen_key.Text;
            jo["cuofen_count"] = this.cuofen_count.Text.Replace(" ", "");
            jo["cuofen_time"] = this.cuofen_time.Text.Replace(" ", "");

            // jo + "" gives the JSON text; Button_Click_2 reverses this with Tool.DecodeBase64 and
            // the same encoding name.
            this.configCode.Text = Tool.EncodeBase64("utf-8",jo+"");
        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any failure in decoding, parsing or a missing key other than cuofen_time lands
                // in the outer catch, and boxes filled before the failing key keep their new text.
                // Nothing is written to the database until Button_Click saves.
                string temp = Tool.DecodeBase64("utf-8", this.configCode.Text);

                JObject jo = JObject.Parse(temp);

                this.stop_time.Text = jo["delay_stop_time"].ToString();
                this.paisong_in.Text = jo["delay_paisong_1model"].ToString();
                this.paisong_out.Text = jo["delay_paisong_2model"].ToString();
                this.paisong_time.Text = jo["delay_paisong_time"].ToString();
                this.zhongzhuan_in.Text = jo["delay_zhongzhuan_1model"].ToString();
                this.zhongzhuan_out.Text = jo["delay_zhongzhuan_2model"].ToString();
                this.zhongzhuan_time.Text = jo["delay_zhongzhuan_time"].ToString();
                this.cuofen_key.Text = jo["cuofen_model"].ToString();
                this.cuofen_count.Text = jo["cuofen_count"].ToString();
                try
                {
                    this.cuofen_time.Text = jo["cuofen_time"].ToString();
                }
                catch
                {
                    this.cuofen_time.Text = "20";
                }
                MessageBox.Show("配置代码读取成功", "提示");
            }
            catch {
                MessageBox.Show("配置代码读取失败，请输入正确的配置代码", "提示");
            }
        }
    }
}
