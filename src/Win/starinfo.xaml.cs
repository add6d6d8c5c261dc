/*
 * Shows the starred tracking orders kept in the local SQLite table task_star, split across seven
 * tabs. The constructor and every edit call tableInit, which shows the loading panel and runs
 * tableInitTask on a new thread. That task builds one DataTable per tab, adds a firstInfo column
 * to each through tableCom, and hands header counts and the grid binding back to the UI thread
 * through Dispatcher.Invoke. viewDtArr is indexed in step with tabControl's items, so tab
 * switching, export, search and bulk remarks all read viewDtArr[tabControl.SelectedIndex], with
 * index 6 holding search results. UpdateWuliu queues a batch re-query, records it as a task row,
 * sets needUpdate and closes the window.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SolvaRen.Win
{
    public partial class StarInfo : System.Windows.Window
    {
        // 创建一个初始化后的订单表 ,用于分类物流
        private List<DataTable> viewDtArr = new List<DataTable>();

        /// <summary>
        /// Search text that tableInitTask reuses to rebuild the search tab on every reload. Only
        /// queryOrder sets it, so after a reload a multi-key search from queryOrderMoreKey is
        /// replaced by the last single-key search.
        /// </summary>
        private string queryKey = "";

        // 是否需要更新物流表
        public bool needUpdate = false;

        /// <summary>
        /// order is used only for the first count label; tableInitTask later overwrites that label
        /// with the count read from task_star.
        /// </summary>
        public StarInfo(DataTable order)
        {
            InitializeComponent();
            // The grid shows only the columns declared on it; the DataTable's columns, including
            // firstInfo, are not added automatically.
            dataGrid.AutoGenerateColumns = false;
            dataGrid.LoadingRow += dataGrid_LoadingRow;
            orderInfo.Content = string.Format("收藏条数：共{0}条", order.Rows.Count);
            tableInit();
        }

        public void tableInitTask()
        {
            viewDtArr = new List<DataTable>();
            // The order must match the tab order in tabControl: entry i fills viewDtArr[i] and the
            // header of tab i, and the search handlers rely on the last entry landing at index 6.
            string[] tabArr = new string[] { "全部" , "无物流", "运输中", "代收", "已签收", "异常件", "查找"};

            int index = 0;
            int 总条数 = 0;
            foreach (string tab in tabArr)
            {
                DataTable dt;
                if (tab.Equals("全部"))
                {
                    dt = Util.SQLite.GetDataTable("SELECT * FROM task_star ORDER BY id DESC;");
                    // Only the unfiltered first tab supplies the total shown in the count label.
                    总条数 = dt.Rows.Count;
                } else if (tab.Equals("查找"))
                {
                    if (queryKey.Equals(""))
                    {
                        // An empty DataTable has no columns; tableCom still adds firstInfo, and
                        // its loop runs zero times, so no missing info column is read.
                        dt = new DataTable();
                    }
                    else
                    {
                        // Doubling quotes keeps the key inside the SQL string literal, e.g. O'Neil
                        // becomes O''Neil; all four text columns are matched as substrings.
                        string safeKey = queryKey.Replace("'", "''");
                        dt = Util.SQLite.GetDataTable("SELECT * FROM task_star WHERE order_number LIKE '%"+ safeKey + "%' OR company LIKE '%" + safeKey + "%' OR info LIKE '%" + safeKey + "%' OR remark LIKE '%" + safeKey + "%' ORDER BY id DESC;");
                    }
                } else
                {
                    // The tab name is matched as a substring of the row's type column; the names
                    // come from the fixed array above.
                    dt = Util.SQLite.GetDataTable("SELECT * FROM task_star WHERE type LIKE '%" + tab + "%' ORDER BY id DESC;");
                }
                dt = tableCom(dt);
                // 加到控件中
                viewDtArr.Add(dt);
                // Invoke blocks until the UI thread runs the lambda, so it reads this pass's index
                // and dt before index++ runs.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    // 修改控件内容
                    ((TabItem)tabControl.Items.GetItemAt(index)).Header = tab + " " + dt.Rows.Count.ToString();
                }));
                index++;
            }

            this.Dispatcher.Invoke(new Action(() =>
            {
                // 默认进入全部
                int selectedIndex = tabControl.SelectedIndex;
                // SelectedIndex is -1 when no tab is selected. Otherwise the current tab is kept,
                // so after a remark edit the user stays where they were.
                if (selectedIndex < 0) selectedIndex = 0;
                orderInfo.Content = string.Format("收藏条数：共{0}条", 总条数);
                dataGrid.ItemsSource = viewDtArr[selectedIndex].DefaultView;
                loaddingGrid.Visibility = System.Windows.Visibility.Hidden;
                mainGrid.Visibility = System.Windows.Visibility.Visible;
            }));
        }

        /// <summary>
        /// Adds firstInfo, the first line of each row's info, and returns the same table, e.g. info
        /// "Arrived\nShipped" gives "Arrived". A DBNull info becomes "". Each table must pass
        /// through here only once, because adding firstInfo a second time throws a duplicate-column
        /// exception.
        /// </summary>
        public DataTable tableCom(DataTable table)
        {

            table.Columns.Add("firstInfo", Type.GetType("System.String"));
            for (int j = 0; j < table.Rows.Count; j++)
            {
                string info = table.Rows[j]["info"].ToString();
                table.Rows[j]["firstInfo"] = info.Split('\n')[0];
            }
            return table;
        }

        /// <summary>
        /// Runs on the UI thread: it hides the grid, then starts a fresh worker thread per call,
        /// which rebuilds all seven tables from the database.
        /// </summary>
        public void tableInit()
        {
            loaddingGrid.Visibility = System.Windows.Visibility.Visible;
            mainGrid.Visibility = System.Windows.Visibility.Hidden;

            System.Threading.Thread thread = new System.Threading.Thread(tableInitTask);
            thread.Start();
        }

        /// <summary>
        /// Tab change handler: it rebinds the grid to that tab's cached table without querying the
        /// database.
        /// </summary>
        public void changeTabel(object sender, EventArgs e)
        {
            dataGrid.ItemsSource = viewDtArr[tabControl.SelectedIndex].DefaultView;
        }


        public void dataGrid_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            // GetIndex is zero-based, so adding 1 gives row headers numbered 1, 2, 3 and so on.
            e.Row.Header = e.Row.GetIndex() + 1;
        }

        private void btnInfo(object sender, RoutedEventArgs e)
        {
            if (dataGrid.SelectedItem == null)
                return;
            DataRow row = ((DataRowView)dataGrid.SelectedItem).Row;
            // The dialog shows company and order number on one line, then the full multi-line
            // info.
            new SolvaRen.Win.OrderMessage("物流信息", string.Format("快递公司：{0}   单号：{1}\n\n{2}", row["company"], row["order_number"], row["info"])).ShowDialog();
        }


        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Exports the whole table of the current tab, not only the selected row.
            new SolvaRen.Win.OutExcel(viewDtArr[tabControl.SelectedIndex], true).ShowDialog();
        }

        /// <summary>
        /// Prefills the dialog with the existing remark and stores the new text by row id only if
        /// the dialog reports OK. It then reloads every tab, so counts and search results reflect
        /// the edit.
        /// </summary>
        private void btnRemakr(object sender, RoutedEventArgs e)
        {
            if (dataGrid.SelectedItem == null)
                return;
            DataRow row = ((DataRowView)dataGrid.SelectedItem).Row;
            SolvaRen.Win.OrderRemake orderRemake = new SolvaRen.Win.OrderRemake();
            orderRemake.remarkText.Text = row["remark"].ToString();
            orderRemake.ShowDialog();
            if (!orderRemake.isOK)
            {

                return;
            }
            //  写入库
            Util.SQLite.ExecuteSql(string.Format("UPDATE 'task_star' SET remark = '{0}' WHERE id = {1};", (orderRemake.remarkStr ?? "").Replace("'", "''"), row["id"]));
            MessageBox.Show("备注添加成功", "提示");
            tableInit();
        }
        private void btnBaidu(object sender, RoutedEventArgs e)
        {
            if (dataGrid.SelectedItem == null)
                return;
            DataRow row = ((DataRowView)dataGrid.SelectedItem).Row;
            // Builds a web search whose query is the order number followed directly by the company
            // name.
            Util.Tool.openExplore(string.Format("https://www.baidu.com/s?ie=utf-8&f=8&rsv_bp=1&ch=1&wd={0}{1}快递", row["order_number"], row["company"]));
        }

        /// <summary>
        /// Removes every task_star row sharing the selected order number, not just the selected id.
        /// It then clears is_star in the table named task_item_ plus the row's task_id. Any failure
        /// of that second update is ignored, so the removal from task_star stands either way.
        /// </summary>
        private void btnStar(object sender, RoutedEventArgs e)
        {
            DataRow row = ((DataRowView)dataGrid.SelectedItem).Row;
            string orderNumber = row["order_number"].ToString().Replace("'", "''");
            Util.SQLite.ExecuteSql(string.Format("DELETE FROM 'task_star' WHERE order_number = '{0}';", orderNumber));
            try
            {
                Util.SQLite.ExecuteSql(string.Format("UPDATE 'task_item_{0}' SET is_star = '0' WHERE order_number = '{1}';", row["task_id"].ToString().Replace("'", "''"), orderNumber));
            }
            catch { }
            tableInit();
        }

        // 更新收藏物流 【查询物流 加入队列 】
        private void UpdateWuliu(object sender, RoutedEventArgs e)
        {
            MessageBoxResult ifConfirm = MessageBox.Show("确定更新所有收藏的物流状态？【将消耗剩余次数进行物流状态更新，建议及时清理无效订单】", "提示", MessageBoxButton.OKCancel, MessageBoxImage.Question);
            if (ifConfirm != MessageBoxResult.OK)
            {

                return;
            }
            // Re-queries every starred number in the database, not only the rows of the current
            // tab.
            DataTable table = Util.SQLite.GetDataTable("select order_number from task_star;");

            // 物流单号列表
            string wlList = "";
            if (table.Rows.Count < 1)
            {
                MessageBox.Show("当前收藏为空", "提示");
                return;
            }
            // Builds a newline-separated list, e.g. rows A and B give "A\nB\n", which is sent as
            // the batch and also stored as order_text.
            for (int i = 0; i < table.Rows.Count; i++)
            {
                wlList += table.Rows[i]["order_number"].ToString() + "\n";
            }
            // 申请批量查询 
            var json = API.APIUtil.pushSearchOrderLog(table.Rows.Count,  "智能识别", wlList);
            // When the API reports failure, its message is shown and no task row is written.
            if (!(bool)json["success"])
            {
                MessageBox.Show(json["message"].ToString(), "提示");
                return;
            }
            // 初始化插入数据表
            // 生成任务ID 32位
            string taskId = Util.Tool.md5(Util.Common.userPhone + "_" + Util.Tool.GetTimeStamp(false));
            // 取本地时间 
            DateTime dtStart = DateTime.Now;
            dtStart = dtStart.ToLocalTime();
            string 开始时间 = dtStart.ToString("yyyy-MM-dd HH:mm:ss");
            // 默认任务记录的时候设置状态为作废状态
            Util.SQLite.ExecuteSql(string.Format(@"INSERT INTO 'task'('create_time', 'company_code', 'company', 'count',
                                    'rate',  'pay_info',
                                'remark', 'mark','order_text','complete_time','phone_text','user_phone')
                                VALUES ('{0}','auto', '智能识别',{1},
                                '0%' , '作废',
                                '收藏物流更新', '{2}','{3}','等待检查',
                                '',
                                '{4}');", 开始时间, table.Rows.Count, taskId, wlList.Replace("'", "''"), (Util.Common.userPhone ?? "").Replace("'", "''")));
            MessageBox.Show("更新任务创建成功，已加入查询队列，查询结束后将自动更新", "提示");
            // The caller can read needUpdate after the window closes to know a refresh was queued.
            needUpdate = true;
            this.Close();
        }

        /// <summary>
        /// Filters the currently selected tab's cached table in memory rather than the database, so
        /// searching from the search tab narrows its previous results. Regex.Escape makes the key
        /// match literally, e.g. "1.2" matches only "1.2" and not "112". Each row is added at most
        /// once, on its first matching field.
        /// </summary>
        private void queryOrder(object sender, RoutedEventArgs e)
        {
            queryKey = queryText.Text;
            if (queryKey.Equals(""))
            {
                // An empty key clears the search tab to a table with no columns or rows.
                viewDtArr[6] = new DataTable();
            } else
            {
                DataTable 基础表格 = viewDtArr[tabControl.SelectedIndex];
                // 新建要返回的表
                DataTable resultTable = 基础表格.Clone();
                for (int i = 0; i < 基础表格.Rows.Count; i++)
                {
                    // 正则匹配判断 单号
                    System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(基础表格.Rows[i]["order_number"].ToString(), System.Text.RegularExpressions.Regex.Escape(queryKey));
                    if (m.Length > 0)
                    {
                        resultTable.Rows.Add(基础表格.Rows[i].ItemArray);
                        continue;
                    }
                    m = System.Text.RegularExpressions.Regex.Match(基础表格.Rows[i]["company"].ToString(), System.Text.RegularExpressions.Regex.Escape(queryKey));
                    if (m.Length > 0)
                    {
                        resultTable.Rows.Add(基础表格.Rows[i].ItemArray);
                        continue;
                    }
                    // 正则匹配判断 信息
                    m = System.Text.RegularExpressions.Regex.Match(基础表格.Rows[i]["info"].ToString(), System.Text.RegularExpressions.Regex.Escape(queryKey));
                    if (m.Length > 0)
                    {
                        resultTable.Rows.Add(基础表格.Rows[i].ItemArray);
                        continue;
                    }
                    m = System.Text.RegularExpressions.Regex.Match(基础表格.Rows[i]["remark"].ToString(), System.Text.RegularExpressions.Regex.Escape(queryKey));
                    if (m.Length > 0)
                    {
                        resultTable.Rows.Add(基础表格.Rows[i].ItemArray);
                        continue;
                    }
                }

                viewDtArr[6] = resultTable;
            }
            ((TabItem)tabControl.Items.GetItemAt(6)).Header = "查找 " + viewDtArr[6].Rows.Count.ToString();
            dataGrid.ItemsSource = viewDtArr[6].DefaultView;
            tabControl.SelectedIndex = 6;
        }

        /// <summary>
        /// Applies one remark to every row of the current tab, which may be a search result. Each
        /// row gets its own UPDATE by id on a background thread.
        /// </summary>
        private void moreRemark(object sender, RoutedEventArgs e)
        {
            SolvaRen.Win.OrderRemake orderRemake = new SolvaRen.Win.OrderRemake();
            orderRemake.ShowDialog();
            if (!orderRemake.isOK)
            {

                return;
            }
            loaddingGrid.Visibility = System.Windows.Visibility.Visible;
            mainGrid.Visibility = System.Windows.Visibility.Hidden;

            // The table is captured on the UI thread before the worker starts, so the worker never
            // reads tabControl.
            DataTable dt = viewDtArr[tabControl.SelectedIndex];

            System.Threading.Thread thread = new System.Threading.Thread(() =>
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        Util.SQLite.ExecuteSql(string.Format("UPDATE 'task_star' SET remark = '{0}' WHERE id = {1};", (orderRemake.remarkStr ?? "").Replace("'", "''"), dt.Rows[i]["id"]));
                    }
                    // The message and reload go back through the dispatcher, because the worker
                    // thread must not touch the window.
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        MessageBox.Show("备注添加成功", "提示");
                        tableInit();
                    }));
                });
            thread.Start();

        }

        private void queryText_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // queryOrder ignores its sender and args, so null is passed.
                queryOrder(null, null);
            }
        }

        private void btnCopy(object sender, RoutedEventArgs e)
        {
            if (dataGrid.SelectedItem == null)
                return;
            DataRow row = ((DataRowView)dataGrid.SelectedItem).Row;
            string copyStr = row["order_number"].ToString();
            Clipboard.SetDataObject(copyStr);
            MessageBox.Show("单号 " + copyStr + " 已复制", "提示");
        }

        /// <summary>
        /// Queries task_star directly with one key per line and puts the results in the search tab.
        /// The keys are not stored in queryKey.
        /// </summary>
        private void queryOrderMoreKey(object sender, RoutedEventArgs e)
        {
            SolvaRen.Win.MoreKeyQuery moreKeyQuery = new SolvaRen.Win.MoreKeyQuery();
            moreKeyQuery.ShowDialog();
            if (!moreKeyQuery.isOK)
            {

                return;
            }
            // 拆分换行
            string whereStr = "";
            // Removing \r first lets CRLF input split cleanly, and blank lines are skipped.
            string[] keyArr = moreKeyQuery.keyStr.Replace("\r", "").Split('\n');
            foreach(string item in keyArr)
            {
                if (item.Equals(""))
                {
                    continue;
                }
                if (!whereStr.Equals(""))
                {
                    whereStr += " OR ";
                }
                string safeItem = item.Replace("'", "''");
                // Every key adds four LIKE terms joined by OR, e.g. keys A and B give the A terms,
                // OR, then the B terms.
                whereStr += "order_number LIKE '%" + safeItem + "%' OR company LIKE '%" + safeItem + "%' OR info LIKE '%" + safeItem + "%' OR remark LIKE '%" + safeItem + "%'";
            }
            whereStr = "SELECT * FROM task_star WHERE " + whereStr + " ORDER BY id DESC;";

            DataTable dt = Util.SQLite.GetDataTable(whereStr);
            dt = tableCom(dt);
            // 加到控件中 使用查找栏目工作
            viewDtArr[6] = dt;
            ((TabItem)tabControl.Items.GetItemAt(6)).Header = "查找 " + viewDtArr[6].Rows.Count.ToString();
            dataGrid.ItemsSource = viewDtArr[6].DefaultView;
            tabControl.SelectedIndex = 6;
            
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            // With no selection the context menu is hidden instead of acting on a row.
            DataRowView rowView = (DataRowView)dataGrid.SelectedItem;
            if (rowView == null)
            {
                dataGridMenu.Visibility = System.Windows.Visibility.Hidden;
                return;
            }
            Console.WriteLine(rowView.Row.ToString());
        }

        /// <summary>
        /// Opening the menu with nothing selected selects the first row, so the row actions have a
        /// target; with no rows nothing gets selected.
        /// </summary>
        private void dataGridMenu_Opened(object sender, RoutedEventArgs e)
        {
            DataRowView rowView = (DataRowView)dataGrid.SelectedItem;
            if (rowView == null)
            {
                dataGrid.SelectedIndex = 0; 
            }
        }

        private void dataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            DataRowView rowView = (DataRowView)dataGrid.SelectedItem;
            if (rowView == null)
            {
                // A double-click with no selection falls back to the first row before the details
                // are shown; a tab with no rows shows nothing.
                dataGrid.SelectedIndex = 0;
            }
            if (dataGrid.SelectedItem == null)
            {
                return;
            }
            // 打开物流详情
            // 双击打开订单详情
            DataRow row = ((DataRowView)dataGrid.SelectedItem).Row;
            // Uses the same dialog and text layout as btnInfo.
            new SolvaRen.Win.OrderMessage("物流信息", string.Format("快递公司：{0}   单号：{1}\n\n{2}", row["company"], row["order_number"], row["info"])).ShowDialog();
        }
    }
}
