/*
 * Shows the task's item categories, each with its row count, and lets the user pick one to query.
 * The constructor runs nine count queries against the task's item table and stores them in
 * countList in list-box row order. It then appends each count to its row. Confirming sets isOK
 * only when a row is picked and its count is at least one, and the caller reads isOK and
 * selectIndex after the window closes.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace SolvaRen.Win
{
    /// <summary>
    /// ChongChaSelect.xaml 的交互逻辑
    /// </summary>
    public partial class ChongChaSelect : Window
    {
        public bool isOK = false;
        public int selectIndex = -1;
        public List<int> countList = new List<int>();

        public ChongChaSelect(string taskId)
        {
            InitializeComponent();

            // Removes every non-word character, so a null id becomes an empty string and "12-ab"
            // becomes "12ab" before it is joined into the table name.
            taskId = Regex.Replace(taskId ?? "", @"[^\w]", "");

            countList.Add(int.Parse(Util.SQLite.GetSingle("select count(id) from task_item_" + taskId).ToString()));
            countList.Add(int.Parse(Util.SQLite.GetSingle("select count(id) from task_item_" + taskId + " where type = '无物流'").ToString()));
            countList.Add(int.Parse(Util.SQLite.GetSingle("select count(id) from task_item_" + taskId + " where info_count = 1").ToString()));
            countList.Add(int.Parse(Util.SQLite.GetSingle("select count(id) from task_item_" + taskId + " where info_count < 3").ToString()));
            countList.Add(int.Parse(Util.SQLite.GetSingle("select count(id) from task_item_" + taskId + " where info_count < 5").ToString()));
            countList.Add(int.Parse(Util.SQLite.GetSingle("select count(id) from task_item_" + taskId + " where type = '运输中'").ToString()));
            countList.Add(int.Parse(Util.SQLite.GetSingle("select count(id) from task_item_" + taskId + " where type = '已签收'").ToString()));
            countList.Add(int.Parse(Util.SQLite.GetSingle("select count(id) from task_item_" + taskId + " where type = '代收'").ToString()));
            countList.Add(int.Parse(Util.SQLite.GetSingle("select count(id) from task_item_" + taskId + " where type = '异常件'").ToString()));

            // Row i of typeListBox receives countList[i], so the query order above must match the
            // row order; a count of 12 turns a row's text into its original text plus " - 12条".
            for (int i = 0; i < countList.Count; i++)
            {
                ListBoxItem listBoxItem = typeListBox.Items[i] as ListBoxItem;
                listBoxItem.Content = listBoxItem.Content?.ToString() + string.Format(" - {0}条", countList[i]);
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // This is assigned before validation, so after a rejected click selectIndex may hold
            // -1 or a zero-count row while isOK stays false.
            selectIndex = typeListBox.SelectedIndex;
            if (selectIndex < 0)
            {
                MessageBox.Show("请选择需要查询的类别", "提示");
                return;
            }
            else
            {
                if(countList[selectIndex] < 1)
                {
                    MessageBox.Show("您选择的类别没有可查询订单", "提示");
                    return;
                }
            }
            isOK = true;
            this.Close();
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
