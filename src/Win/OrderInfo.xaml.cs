/*
 * Shows the tracking items of one saved query task in a tabbed grid, and lets the user search,
 * annotate, star, copy, export and analyse them. The constructor takes the task's header row and
 * adds any columns missing from that task's task_item_<id> table. It then calls tableInit, which
 * loads all nine tab tables into viewDtArr on a worker thread and passes them to the grid through
 * the dispatcher. viewDtArr is the shared state: position i holds the data for tab i, and position
 * 8 holds search results. Most handlers that write to the database end by calling tableInit, which
 * rebuilds every tab, and the viewers turn the analysis handler's stored findings back into line
 * breaks.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SolvaRen.Util;

namespace SolvaRen.Win
{
    /// <summary>
    /// OrderInfo.xaml 的交互逻辑
    /// </summary>
    public partial class OrderInfo : Window
    {
        /// <summary>
        /// Header row of the task. Its id selects the per-task table task_item_&lt;id&gt; that
        /// every query and update here uses, and its company, count and order_text fields feed the
        /// header label, the wuliu dialog and the copy-all handler.
        /// </summary>
        private DataRow orderRowInfo;
        /// <summary>
        /// One DataTable per tab, in tab order. Each reload replaces the whole list, and queryOrder
        /// and queryOrderMoreKey overwrite position 8 with search results.
        /// </summary>
        private List<DataTable> viewDtArr = new List<DataTable>();
        /// <summary>
        /// Last key entered in the search box. Each reload runs it again as a SQL search over the
        /// whole table to rebuild tab 8. While it is empty, tab 8 is an empty table.
        /// </summary>
        private String queryKey = "";
        /// <summary>
        /// Only Rows[0] of the given table is used, so the table must have at least one row and the
        /// columns read below. After the schema checks, the constructor starts the first load.
        /// </summary>
        public OrderInfo(DataTable order)
        {
            InitializeComponent();
            dataGrid.AutoGenerateColumns = false;
            dataGrid.LoadingRow += dataGrid_LoadingRow;
            orderRowInfo = order.Rows[0];
            orderInfo.Content = String.Format("公司：{0} |  总单数：{1}  |  查询时间：{2} |  完成查询时间：{3}", orderRowInfo["company"], orderRowInfo["count"], orderRowInfo["create_time"], orderRowInfo["complete_time"]);
            //旧版本兼容：补充新增字段
            DataTable checkDt = SolvaRen.Util.SQLite.GetDataTable(String.Format("SELECT * FROM sqlite_master WHERE name = 'task_item_{0}' AND sql LIKE '%is_star%';", orderRowInfo["id"]));
            // sqlite_master stores the CREATE statement text of each table. A LIKE on that text
            // finds whether the column name appears anywhere in the definition, and no matching
            // row means the column is missing.
            if (checkDt.Rows.Count < 1)
            {
                Console.WriteLine(String.Format("旧版本兼容：task_item_{0}表没有is_star字段，开始准备添加", orderRowInfo["id"]));
                // SQLite fills a newly added column with NULL for existing rows. The loop below
                // therefore sets is_star to '0' on each row, because tableCom and btnStar compare
                // against the texts "0" and "1". All of these updates run in one transaction.
                SolvaRen.Util.SQLite.GetSingle(String.Format("ALTER TABLE task_item_{0} ADD COLUMN is_star char(1);", orderRowInfo["id"]));
                checkDt = SolvaRen.Util.SQLite.GetDataTable(String.Format("SELECT * FROM task_item_{0} ORDER BY id ASC;", orderRowInfo["id"]));
                List<string> starSqlArr = new List<string>();
                foreach (DataRow dr in checkDt.Rows)
                {
                    starSqlArr.Add(String.Format("UPDATE 'task_item_{0}' SET is_star='0' WHERE id = {1};", orderRowInfo["id"], dr["id"]));
                }
                SolvaRen.Util.SQLite.ExecuteSqlTran(starSqlArr);
            }
            else
            {
                Console.WriteLine(String.Format("旧版本兼容：task_item_{0}表已有is_star字段", orderRowInfo["id"]));
            }
            // The same check for qianshou_time. Unlike is_star, the three columns added from here
            // on are left NULL for existing rows.
            checkDt = SolvaRen.Util.SQLite.GetDataTable(String.Format("SELECT * FROM sqlite_master WHERE name = 'task_item_{0}' AND sql LIKE '%qianshou_time%';", orderRowInfo["id"]));
            if (checkDt.Rows.Count < 1)
            {
                Console.WriteLine(String.Format("旧版本兼容：task_item_{0}表没有qianshou_time字段，开始准备添加", orderRowInfo["id"]));
                SolvaRen.Util.SQLite.GetSingle(String.Format("ALTER TABLE task_item_{0} ADD COLUMN qianshou_time char(20);", orderRowInfo["id"]));
            }
            else
            {
                Console.WriteLine(String.Format("旧版本兼容：task_item_{0}表已有qianshou_time字段", orderRowInfo["id"]));
            }
            checkDt = SolvaRen.Util.SQLite.GetDataTable(String.Format("SELECT * FROM sqlite_master WHERE name = 'task_item_{0}' AND sql LIKE '%qianshou_info%';", orderRowInfo["id"]));
            if (checkDt.Rows.Count < 1)
            {
                Console.WriteLine(String.Format("旧版本兼容：task_item_{0}表没有qianshou_info字段，开始准备添加", orderRowInfo["id"]));
                SolvaRen.Util.SQLite.GetSingle(String.Format("ALTER TABLE task_item_{0} ADD COLUMN qianshou_info TEXT;", orderRowInfo["id"]));
            }
            else
            {
                Console.WriteLine(String.Format("旧版本兼容：task_item_{0}表已有qianshou_info字段", orderRowInfo["id"]));
            }
            checkDt = SolvaRen.Util.SQLite.GetDataTable(String.Format("SELECT * FROM sqlite_master WHERE name = 'task_item_{0}' AND sql LIKE '%zhongliang%';", orderRowInfo["id"]));
            if (checkDt.Rows.Count < 1)
            {
                Console.WriteLine(String.Format("旧版本兼容：task_item_{0}表没有zhongliang字段，开始准备添加", orderRowInfo["id"]));
                SolvaRen.Util.SQLite.GetSingle(String.Format("ALTER TABLE task_item_{0} ADD COLUMN zhongliang char(20);", orderRowInfo["id"]));
            }
            else
            {
                Console.WriteLine(String.Format("旧版本兼容：task_item_{0}表已有zhongliang字段", orderRowInfo["id"]));
            }
            // The load starts only after the schema checks, so its SELECT * results already
            // contain every added column.
            tableInit();
        }
        /// <summary>
        /// Runs on the worker thread started by tableInit. It queries and prepares every table off
        /// the UI thread, and touches controls only inside Dispatcher.Invoke calls.
        /// </summary>
        public void tableInitTask()
        {
            // A new list is filled from empty, so each table lands at the position of its tab.
            // Until the loop ends, the field holds fewer than nine tables.
            viewDtArr = new List<DataTable>();
            // The order of these labels must match tabControl.Items, because the same index sets
            // the tab header and the viewDtArr position. Other handlers hard-code index 0 for all
            // rows and index 8 for search.
            String[] tabs = { "全部", "无物流", "运输中", "代收", "已签收", "异常件", "延误件", "错分件", "查找" };
            int index = 0;
            foreach (var tab in tabs)
            {
                DataTable dt;
                switch (tab)
                {
                    case "全部":
                        dt = SolvaRen.Util.SQLite.GetDataTable(String.Format("SELECT * FROM task_item_{0} ORDER BY id ASC;", orderRowInfo["id"]));
                        break;
                    case "延误件":
                        dt = SolvaRen.Util.SQLite.GetDataTable(String.Format("SELECT * FROM task_item_{0} WHERE delay_info IS NOT null ORDER BY id ASC;", orderRowInfo["id"]));
                        break;
                    case "错分件":
                        dt = SolvaRen.Util.SQLite.GetDataTable(String.Format("SELECT * FROM task_item_{0} WHERE cuofen_info IS NOT null ORDER BY id ASC;", orderRowInfo["id"]));
                        break;
                    // The search tab runs queryKey as a SQL search over every row of the task, not
                    // only the selected tab.
                    case "查找":
                        if (queryKey.Equals(""))
                        {
                            dt = new DataTable();
                        }
                        else
                        {
                            // The key goes into four LIKE patterns, one per searched column,
                            // joined with OR. sqlEscape only doubles quotes, so % and _ typed by
                            // the user still act as LIKE wildcards.
                            dt = SolvaRen.Util.SQLite.GetDataTable(String.Format("SELECT * FROM task_item_{0} WHERE order_number LIKE '%{1}%' OR company LIKE '%{2}%' OR info LIKE '%{3}%' OR remark LIKE '%{4}%' ORDER BY id ASC;", orderRowInfo["id"], sqlEscape(queryKey), sqlEscape(queryKey), sqlEscape(queryKey), sqlEscape(queryKey)));
                        }
                        break;
                    default:
                        // The remaining type tabs keep rows whose type column contains the tab
                        // label as a substring.
                        dt = SolvaRen.Util.SQLite.GetDataTable(String.Format("SELECT * FROM task_item_{0} WHERE type LIKE '%{1}%' ORDER BY id ASC;", orderRowInfo["id"], tab));
                        break;
                }
                // tableCom adds the two display columns. Each freshly loaded table passes through
                // it exactly once here.
                dt = tableCom(dt);
                viewDtArr.Add(dt);
                // Invoke blocks until the UI thread has run the lambda, so index and dt still hold
                // this iteration's values when the lambda reads them.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    ((TabItem)tabControl.Items[index]).Header = tab + " " + dt.Rows.Count;
                }));
                index++;
            }
            this.Dispatcher.Invoke(new Action(() =>
            {
                // Applies the current day/hour checkbox format to the new tables before they are
                // bound. The previously selected tab stays selected, and -1 (no selection) falls
                // back to tab 0.
                dayTimeEvent();
                int selectedIndex = tabControl.SelectedIndex;
                if (selectedIndex < 0)
                    selectedIndex = 0;
                dataGrid.ItemsSource = viewDtArr[selectedIndex].DefaultView;
                loaddingGrid.Visibility = Visibility.Collapsed;
                mainGrid.Visibility = Visibility.Visible;
            }));
        }
        /// <summary>
        /// Adds firstInfo, the text of info before its first '\n' (info "A\nB" gives "A"), and
        /// is_star_str, a label from is_star. Only "0" gives the first label, and any other value,
        /// including NULL, gives the second. Adding a column that already exists throws, so call
        /// this once per table. The info and is_star columns are only required when the table has
        /// rows.
        /// </summary>
        public DataTable tableCom(DataTable table)
        {
            table.Columns.Add("firstInfo", System.Type.GetType("System.String"));
            table.Columns.Add("is_star_str", System.Type.GetType("System.String"));
            for (int i = 0; i < table.Rows.Count; i++)
            {
                String info = table.Rows[i]["info"].ToString();
                String firstInfo = info.Split('\n')[0];
                table.Rows[i]["firstInfo"] = firstInfo;
                if (table.Rows[i]["is_star"].ToString().Equals("0"))
                {
                    table.Rows[i]["is_star_str"] = "未收藏";
                }
                else
                {
                    table.Rows[i]["is_star_str"] = "已收藏";
                }
            }
            return table;
        }
        /// <summary>
        /// Doubles each single quote, so a'b becomes a''b and can sit inside a single-quoted SQL
        /// literal. Null gives an empty string, and DBNull gives its own empty ToString().
        /// </summary>
        private static string sqlEscape(object value)
        {
            return value == null ? "" : value.ToString().Replace("'", "''");
        }
        /// <summary>
        /// Must be called on the UI thread because it changes control visibility. The loading
        /// overlay stays up until the worker's final dispatched action swaps the panels back.
        /// </summary>
        public void tableInit()
        {
            loaddingGrid.Visibility = Visibility.Visible;
            mainGrid.Visibility = Visibility.Collapsed;
            Thread thread = new Thread(tableInitTask);
            thread.Start();
        }

        /// <summary>
        /// Shows the table whose viewDtArr position equals the newly selected tab index.
        /// </summary>
        public void changeTabel(Object sender, EventArgs e)
        {
            dataGrid.ItemsSource = viewDtArr[tabControl.SelectedIndex].DefaultView;
        }
        /// <summary>
        /// Numbers rows from 1 in the order of the current view.
        /// </summary>
        public void dataGrid_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            e.Row.Header = e.Row.GetIndex() + 1;
        }

        //查看详情
        private void btnInfo(object sender, RoutedEventArgs e)
        {
            if (dataGrid.SelectedItem == null)
                return;
            // The grid is bound to DataTable.DefaultView, so each selected item is a DataRowView
            // wrapping the underlying row.
            DataRow row = ((DataRowView)dataGrid.SelectedItem).Row;
            new OrderMessage("物流信息", String.Format("快递公司：{0}   单号：{1}\n\n{2}", row["company"], row["order_number"], row["info"])).ShowDialog();
        }
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Exports the selected tab's table, including the firstInfo and is_star_str columns
            // added by tableCom.
            new OutExcel(viewDtArr[tabControl.SelectedIndex], false).ShowDialog();
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            new Rule().ShowDialog();
        }

        /// <summary>
        /// Opens the remark dialog prefilled with the current remark. Nothing is written unless the
        /// dialog sets isOK. The new remarkStr is stored on the row with the same id, and then
        /// every tab reloads instead of only this row being patched.
        /// </summary>
        private void btnRemakr(object sender, RoutedEventArgs e)
        {
            if (dataGrid.SelectedItem == null)
                return;
            DataRow row = ((DataRowView)dataGrid.SelectedItem).Row;
            OrderRemake orderRemake = new OrderRemake();
            orderRemake.remarkText.Text = row["remark"].ToString();
            orderRemake.ShowDialog();
            if (!orderRemake.isOK)
            {
                return;
            }
            SolvaRen.Util.SQLite.ExecuteSql(String.Format("UPDATE 'task_item_{0}' SET remark = '{1}' WHERE id = {2};", orderRowInfo["id"], sqlEscape(orderRemake.remarkStr), row["id"]));
            MessageBox.Show("备注添加成功", "提示");
            tableInit();
        }

        private void btnBaidu(object sender, RoutedEventArgs e)
        {
            if (dataGrid.SelectedItem == null)
                return;
            DataRow row = ((DataRowView)dataGrid.SelectedItem).Row;
            // The query string is the order number, the company and a fixed suffix word,
            // concatenated without spaces.
            Tool.openExplore(String.Format("https://www.baidu.com/s?ie=utf-8&f=8&rsv_bp=1&ch=1&wd={0}{1}快递", row["order_number"], row["company"]));
        }

        /// <summary>
        /// Toggles the starred state of the selected row. It first deletes any task_star row with
        /// this order number, so repeated starring leaves one copy. If is_star is "1", it only sets
        /// is_star back to "0". Otherwise it inserts a copy of the row into task_star and sets
        /// is_star to "1". The reload at the end refreshes the labels.
        /// </summary>
        private void btnStar(object sender, RoutedEventArgs e)
        {
            DataRow row = ((DataRowView)dataGrid.SelectedItem).Row;
            String starStr = "1";
            SolvaRen.Util.SQLite.ExecuteSql(String.Format("DELETE FROM 'task_star' WHERE order_number = '{0}';", sqlEscape(row["order_number"])));
            if (row["is_star"].Equals("1"))
            {
                starStr = "0";
            }
            else
            {
                // task_id and info_count are written without quotes or escaping, so they must hold
                // numeric values for the statement to be valid.
                SolvaRen.Util.SQLite.ExecuteSql(String.Format(@"INSERT INTO 'task_star'(
                                'task_id','order_number','company','query_time',
                                'send_time','new_time' ,'info_count' ,'info' ,
                                'type' ,'state' ,'time_com' ,'send_time_to_now' ,
                                'new_time_to_now' ,'now_province' ,'now_city' ,'delay_info' ,
                                'cuofen_info' ,'remark' 
                                ) VALUES (
                                {0}, '{1}', '{2}', '{3}',
                                '{4}', '{5}', {6}, '{7}',
                                '{8}', '{9}', '{10}', '{11}',
                                '{12}', '{13}', '{14}', '{15}',
                                '{16}', '{17}');", row["task_id"], sqlEscape(row["order_number"]), sqlEscape(row["company"]), sqlEscape(row["query_time"]), sqlEscape(row["send_time"]), sqlEscape(row["new_time"]), row["info_count"], sqlEscape(row["info"]), sqlEscape(row["type"]), sqlEscape(row["state"]), sqlEscape(row["time_com"]), sqlEscape(row["send_time_to_now"]), sqlEscape(row["new_time_to_now"]), sqlEscape(row["now_province"]), sqlEscape(row["now_city"]), sqlEscape(row["delay_info"]), sqlEscape(row["cuofen_info"]), sqlEscape(row["remark"])));
            }
            SolvaRen.Util.SQLite.ExecuteSql(String.Format("UPDATE 'task_item_{0}' SET is_star = '{1}' WHERE id = {2};", orderRowInfo["id"], starStr, row["id"]));
            tableInit();
        }

        /// <summary>
        /// Searches the selected tab in memory, not the database, and puts the matches in tab 8.
        /// Regex.Escape makes the key literal, so "a.b" matches only those three characters. The
        /// match is case-sensitive, unlike the SQL LIKE used when the tab reloads. Running it while
        /// tab 8 is selected filters the previous results again.
        /// </summary>
        private void queryOrder(object sender, RoutedEventArgs e)
        {
            queryKey = queryText.Text;
            if (queryKey.Equals(""))
            {
                // An empty key gives tab 8 an empty table with no columns, so its header shows 0.
                viewDtArr[8] = new DataTable();
            }
            else
            {
                DataTable dtTemp = viewDtArr[tabControl.SelectedIndex];
                // Clone copies the schema, including the display columns, so each matched row's
                // ItemArray fits the new table.
                DataTable new_dt = dtTemp.Clone();
                for (int i = 0; i < dtTemp.Rows.Count; i++)
                {
                    Match match = Regex.Match(dtTemp.Rows[i]["order_number"].ToString(), Regex.Escape(queryKey));
                    if (match.Length > 0)
                    {
                        // The first matching column adds the row, and continue keeps a row that
                        // matches several columns from being added twice.
                        new_dt.Rows.Add(dtTemp.Rows[i].ItemArray);
                        continue;
                    }
                    match = Regex.Match(dtTemp.Rows[i]["company"].ToString(), Regex.Escape(queryKey));
                    if (match.Length > 0)
                    {
                        new_dt.Rows.Add(dtTemp.Rows[i].ItemArray);
                        continue;
                    }
                    match = Regex.Match(dtTemp.Rows[i]["info"].ToString(), Regex.Escape(queryKey));
                    if (match.Length > 0)
                    {
                        new_dt.Rows.Add(dtTemp.Rows[i].ItemArray);
                        continue;
                    }
                    match = Regex.Match(dtTemp.Rows[i]["remark"].ToString(), Regex.Escape(queryKey));
                    if (match.Length > 0)
                    {
                        new_dt.Rows.Add(dtTemp.Rows[i].ItemArray);
                        continue;
                    }
                }
                viewDtArr[8] = new_dt;
            }
            ((TabItem)tabControl.Items[8]).Header = "查找 " + viewDtArr[8].Rows.Count;
            // Binds and selects tab 8 directly, because the search results are not taken from the
            // database here.
            dataGrid.ItemsSource = viewDtArr[8].DefaultView;
            tabControl.SelectedIndex = 8;
        }
        /// <summary>
        /// Sets the same remark on every row of the selected tab. The dialog opens empty. dt is
        /// captured before the thread starts, so the rows updated are the ones visible when the
        /// user confirmed.
        /// </summary>
        private void moreRemark(object sender, RoutedEventArgs e)
        {
            OrderRemake orderRemake = new OrderRemake();
            orderRemake.ShowDialog();
            if (!orderRemake.isOK)
            {
                return;
            }
            loaddingGrid.Visibility = Visibility.Visible;
            mainGrid.Visibility = Visibility.Collapsed;
            DataTable dt = viewDtArr[tabControl.SelectedIndex];
            new Thread(() =>
            {
                // Each row is updated by its own statement, outside a transaction, on the worker
                // thread.
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    SolvaRen.Util.SQLite.ExecuteSql(String.Format("UPDATE 'task_item_{0}' SET remark = '{1}' WHERE id = {2};", orderRowInfo["id"], sqlEscape(orderRemake.remarkStr), dt.Rows[i]["id"]));
                }
                // The message box and tableInit touch UI objects, so they run back on the UI
                // thread.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    MessageBox.Show("备注添加成功", "提示");
                    tableInit();
                }));
            }).Start();
        }

        private void queryText_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Enter runs the same search as the search button.
                queryOrder(null, null);
            }
        }

        /// <summary>
        /// Finds delay and cuofen items from the logistics text using the rules in the selected
        /// rule_config entry. It first queues a reset of both result columns for every row. It then
        /// queues new results for the rows of the selected tab, runs all statements in one
        /// transaction and reloads. Entries in info are separated by blank lines, and each entry is
        /// "time|text".
        /// </summary>
        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            if (!Tool.isUseCuoFen())
            {
                MessageBox.Show("您的账号还不具备该权限，请联系客服开通", "提示");
                return;
            }
            List<string> sqlArr = new List<string>();
            //获取当前设定的rule
            int currentId = int.Parse(Tool.getConfig("RULE_INDEX"));
            // RULE_INDEX selects the rule row, and its content is parsed as JSON. These steps sit
            // before the try block, so their exceptions do not reach the error message below.
            DataTable tempDt = Util.SQLite.GetDataTable(String.Format("SELECT * FROM rule_config WHERE id = {0};", currentId));
            String contentStr = tempDt.Rows[0]["content"].ToString();
            JObject ruleJson = JObject.Parse(contentStr);
            try
            {
                if (MessageBox.Show("开始查找【错分件】和【延误件】？（可能耗时较长，请耐心等待，如若不满足要求，请尝试进行规则设置）", "提示", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
                {
                    return;
                }
                // The reset covers all rows of tab 0. Statements are only collected here and
                // written together after the loop, so an exception anywhere in the analysis leaves
                // the database unchanged.
                DataTable dt = viewDtArr[0];
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    sqlArr.Add(String.Format("UPDATE 'task_item_{0}' SET delay_info = null , cuofen_info = null WHERE id = {1};", orderRowInfo["id"], dt.Rows[i]["id"]));
                }
                // Results are computed only for the selected tab. When this runs from a filtered
                // tab, rows outside it keep only the reset and end up with no findings.
                DataTable viewDt = viewDtArr[tabControl.SelectedIndex];
                int cuofenCount = 0;
                int delayCount = 0;
                //把不含时间分隔符的段落并入上一条物流信息
                for (int i = 0; i < viewDt.Rows.Count; i++)
                {
                    String mergedInfo = "";
                    // Merges entries back together. For example "t1|A\n\nextra\n\nt2|B" becomes
                    // "t1|Aextra\n\nt2|B". A part without '|' is appended to the previous kept
                    // part without a separator.
                    String[] partArr = Regex.Split(viewDt.Rows[i]["info"].ToString(), "\\n\\n", RegexOptions.IgnoreCase);
                    List<string> lineList = new List<string>();
                    foreach (string part in partArr)
                    {
                        // A part without '|' that comes before any part with one is dropped. Every
                        // kept entry therefore contains '|', which the later Split('|')[1] calls
                        // rely on.
                        if (part.IndexOf("|") == -1)
                        {
                            if (lineList.Count > 0)
                            {
                                int last = lineList.Count - 1;
                                lineList[last] = lineList[last] + part;
                            }
                        }
                        else
                        {
                            lineList.Add(part);
                        }
                    }
                    for (int n = 0; n < lineList.Count; n++)
                    {
                        mergedInfo += lineList[n];
                        if (n != lineList.Count - 1)
                        {
                            mergedInfo += "\n\n";
                        }
                    }
                    // The merged text replaces info only in the in-memory table. The reload at the
                    // end reads info from the database again.
                    viewDt.Rows[i]["info"] = mergedInfo;
                }
                for (int i = 0; i < viewDt.Rows.Count; i++)
                {
                    //计算错分件
                    String infoStr = viewDt.Rows[i]["info"].ToString();
                    // Text shorter than six characters is skipped. This includes info that is
                    // empty after merging because it has no '|'.
                    if (infoStr.Equals("") || infoStr.Length < 6)
                    {
                        continue;
                    }
                    String[] backArr = Regex.Split(infoStr, "\\n\\n", RegexOptions.IgnoreCase);//分割物流信息
                    // A single entry gets no statement at all, so both columns keep the null
                    // written by the reset.
                    if (backArr.Length < 2)
                    {
                    }
                    else
                    {
                        // Rule fields are read for each row. A missing or non-numeric cuofen_count
                        // throws and ends up in the catch below.
                        String cuofenModel = ruleJson["cuofen_model"].ToString();
                        int cuofenCountConfig = int.Parse(ruleJson["cuofen_count"].ToString());
                        // The repeat window falls back to 20 minutes when cuofen_time is missing
                        // or not an integer.
                        int cuofenTime = 20;
                        try
                        {
                            cuofenTime = int.Parse(ruleJson["cuofen_time"].ToString());
                        }
                        catch
                        {

                        }
                        // Turns the rule text into regex patterns, one per line. XXX becomes a
                        // lazy wildcard and each space matches one whitespace character, so "XXX站"
                        // becomes ".+?站".
                        cuofenModel = cuofenModel.Replace("XXX", ".+?");
                        cuofenModel = cuofenModel.Replace(" ", "\\s");
                        cuofenModel = cuofenModel.Replace("\r", "");
                        String[] ruleArr = cuofenModel.Split('\n');
                        String currentInfo = infoStr.Replace(" ", "");
                        JObject infoObj = new JObject();
                        // infoObj maps each matched text to the entry times already counted for
                        // it, and infoCount maps it to its count. Both use the same keys.
                        Dictionary<string, int> infoCount = new Dictionary<string, int>();
                        // When the cuofen rule is empty, no cuofen statement is queued, so the
                        // column stays null from the reset.
                        if (!cuofenModel.Equals(""))
                        {
                            for (int n = 0; n < ruleArr.Length; n++)
                            {
                                for (int j = 0; j < backArr.Length; j++)
                                {
                                    MatchCollection matches = Regex.Matches(backArr[j], ruleArr[n]);
                                    String timeStr = backArr[j].Split('|')[0];
                                    // The entry time is the text before '|'. Text that
                                    // Convert.ToDateTime cannot parse throws into the catch below.
                                    DateTime time1 = Convert.ToDateTime(timeStr);
                                    foreach (Match match in matches)
                                    {
                                        String text = match.Value;
                                        // A text seen before is counted again only if its time is
                                        // more than the window away from every time already
                                        // counted for it. With a 20-minute window and sightings at
                                        // minutes 0, 10, 45 and 90, the sighting at 10 is ignored
                                        // and the count reaches 3.
                                        if (infoObj[text] != null)
                                        {
                                            JArray alreadyArr = infoObj[text] as JArray;
                                            bool isRep = false;
                                            foreach (JToken alreadyTime in alreadyArr)
                                            {
                                                String alreadyTimeStr = (string)alreadyTime;
                                                DateTime alreadyTimeT = Convert.ToDateTime(alreadyTimeStr);
                                                TimeSpan time_diff = time1 - alreadyTimeT;
                                                double time_diff_minute = time_diff.TotalMinutes;
                                                if (time_diff_minute < 0)
                                                    time_diff_minute = time_diff_minute * -1;
                                                if (time_diff_minute <= cuofenTime)
                                                {
                                                    isRep = true;
                                                    break;
                                                }
                                            }
                                            if (isRep)
                                            {
                                                continue;
                                            }
                                            alreadyArr.Add(timeStr);
                                            infoObj[text] = alreadyArr;
                                            infoCount[text]++;
                                        }
                                        else
                                        {
                                            infoCount.Add(text, 1);
                                            JArray timeArr = new JArray();
                                            timeArr.Add(timeStr);
                                            infoObj[text] = timeArr;
                                        }
                                    }
                                }
                            }
                            String isInfo = "";
                            foreach (KeyValuePair<string, int> item in infoCount)
                            {
                                // Texts seen at least cuofen_count times are reported. Findings
                                // are joined with a literal backslash-backslash-n marker, which
                                // btnCuofen turns back into line breaks.
                                if (item.Value >= cuofenCountConfig)
                                {
                                    if (!isInfo.Equals(""))
                                        isInfo += "\\\\n\\\\n";
                                    isInfo += String.Format("{0}  在物流信息中出现{1}次", item.Key, item.Value);
                                }
                            }
                            if (!isInfo.Equals(""))
                            {
                                cuofenCount++;
                                sqlArr.Add(String.Format("UPDATE 'task_item_{0}' SET cuofen_info = '{1}' WHERE id = {2};", orderRowInfo["id"], sqlEscape(isInfo), viewDt.Rows[i]["id"]));
                            }
                            else
                            {
                                sqlArr.Add(String.Format("UPDATE 'task_item_{0}' SET cuofen_info = null WHERE id = {1};", orderRowInfo["id"], viewDt.Rows[i]["id"]));
                            }
                        }
                        //计算延误件
                        String isResult = "";
                        // Walks adjacent pairs from the last entry down to index 1, with str2 =
                        // entry n-1 and str1 = entry n. The gap is the absolute time difference in
                        // hours.
                        for (int n = backArr.Length - 1; n > 0; n--)
                        {
                            String str1 = backArr[n];  //运输到达 时间地址
                            String str1Info = str1.Split('|')[1].Replace(" ", "").Trim();
                            DateTime str1Date = Convert.ToDateTime(str1.Split('|')[0]);
                            String str2 = backArr[n - 1];  //发往 时间地址
                            String str2Info = str2.Split('|')[1].Replace(" ", "").Trim();
                            DateTime str2Date = Convert.ToDateTime(str2.Split('|')[0]);
                            TimeSpan diffSpanHour = str1Date.Subtract(str2Date);
                            double diffSpanHourDouble = diffSpanHour.TotalHours;
                            if (diffSpanHourDouble < 0)
                                diffSpanHourDouble = diffSpanHourDouble * -1;

                            // When an entry n+1 exists, the three-entry checks measure the gap
                            // from str2 to str3, skipping str1. For entries at hours 0, 2 and 30,
                            // the pair gap is 2 and the three-entry gap is 30.
                            if (n + 1 <= backArr.Length - 1)
                            {
                                String str3 = backArr[n + 1];  //运输到达 时间地址
                                String str3Info = str3.Split('|')[1].Replace(" ", "").Trim();
                                DateTime str3Date = Convert.ToDateTime(str3.Split('|')[0]);
                                TimeSpan t1 = str3Date.Subtract(str2Date);
                                double diffSpanHourDoubleNext = t1.TotalHours;
                                if (diffSpanHourDoubleNext < 0)
                                    diffSpanHourDoubleNext = diffSpanHourDoubleNext * -1;
                                //判断延误件
                                if (diffSpanHourDoubleNext >= int.Parse(ruleJson["delay_paisong_time"].ToString()))
                                {
                                    // Three-entry paisong check. The first rule is matched against
                                    // the whole str3 text, with spaces turned into \s. The second
                                    // rule, with spaces removed, is matched against str2's text,
                                    // which also has spaces removed.
                                    string delay_paisong_1model = ruleJson["delay_paisong_1model"].ToString();
                                    delay_paisong_1model = delay_paisong_1model.Replace("XXX", ".+?");
                                    delay_paisong_1model = delay_paisong_1model.Replace("\r", "");
                                    delay_paisong_1model = delay_paisong_1model.Replace(" ", "\\s");
                                    string[] delay_paisong_1modelArr = delay_paisong_1model.Split('\n');
                                    Match isPaiSong = null;
                                    for (int q = 0; q < delay_paisong_1modelArr.Length; q++)
                                    {
                                        isPaiSong = Regex.Match(str3, delay_paisong_1modelArr[q]);
                                        // An empty pattern matches with length 0, so it does not
                                        // count as a hit. After the loop, isPaiSong holds the last
                                        // attempted match.
                                        if (isPaiSong.Length > 0)
                                        {
                                            break;
                                        }
                                    }

                                    string delay_paisong_2model = ruleJson["delay_paisong_2model"].ToString();
                                    delay_paisong_2model = delay_paisong_2model.Replace("XXX", ".+?");
                                    delay_paisong_2model = delay_paisong_2model.Replace("\r", "");
                                    delay_paisong_2model = delay_paisong_2model.Replace(" ", "");
                                    string[] delay_paisong_2modelArr = delay_paisong_2model.Split('\n');
                                    Match isJianBie = null;
                                    for (int q = 0; q < delay_paisong_2modelArr.Length; q++)
                                    {
                                        isJianBie = Regex.Match(str2Info, delay_paisong_2modelArr[q]);
                                        if (isJianBie.Length > 0)
                                        {
                                            break;
                                        }
                                    }
                                    // Both rule sets must hit and neither rule may be empty. The
                                    // report quotes the three entries in list order.
                                    if (isJianBie.Length > 0 && isPaiSong.Length > 0 && !delay_paisong_1model.Equals("") && !delay_paisong_2model.Equals(""))
                                    {
                                        if (!isResult.Equals(""))
                                            isResult += "\\\\n\\\\n";
                                        isResult += String.Format("请留意以下三条物流信息，疑似派送延误(物流时间间隔{0}小时，超过您设定的{1}小时)\\\\n\\\\n{2}\\\\n\\\\n{3}\\\\n\\\\n{4}", Math.Round(diffSpanHourDoubleNext, 2), ruleJson["delay_paisong_time"], str2, str1, str3);
                                    }
                                }
                                // Three-entry zhongzhuan check. Both rules have spaces removed,
                                // and they are matched against str3's text and str2's text.
                                if (diffSpanHourDoubleNext >= int.Parse(ruleJson["delay_zhongzhuan_time"].ToString()))
                                {
                                    string delay_zhongzhuan_1model = ruleJson["delay_zhongzhuan_1model"].ToString();
                                    delay_zhongzhuan_1model = delay_zhongzhuan_1model.Replace("XXX", ".+?");
                                    delay_zhongzhuan_1model = delay_zhongzhuan_1model.Replace(" ", "");
                                    delay_zhongzhuan_1model = delay_zhongzhuan_1model.Replace("\r", "");
                                    string[] delay_zhongzhuan_1modelArr = delay_zhongzhuan_1model.Split('\n');
                                    Match isPaiSong = null;
                                    for (int q = 0; q < delay_zhongzhuan_1modelArr.Length; q++)
                                    {
                                        isPaiSong = Regex.Match(str3Info, delay_zhongzhuan_1modelArr[q]);
                                        if (isPaiSong.Length > 0)
                                        {
                                            break;
                                        }
                                    }

                                    string delay_zhongzhuan_2model = ruleJson["delay_zhongzhuan_2model"].ToString();
                                    delay_zhongzhuan_2model = delay_zhongzhuan_2model.Replace("XXX", ".+?");
                                    delay_zhongzhuan_2model = delay_zhongzhuan_2model.Replace(" ", "");
                                    delay_zhongzhuan_2model = delay_zhongzhuan_2model.Replace("\r", "");
                                    string[] delay_zhongzhuan_2modelArr = delay_zhongzhuan_2model.Split('\n');
                                    Match isJianBie = null;
                                    for (int q = 0; q < delay_zhongzhuan_2modelArr.Length; q++)
                                    {
                                        isJianBie = Regex.Match(str2Info, delay_zhongzhuan_2modelArr[q]);
                                        if (isJianBie.Length > 0)
                                        {
                                            break;
                                        }
                                    }
                                    if (isJianBie.Length > 0 && isPaiSong.Length > 0 && !delay_zhongzhuan_1model.Equals("") && !delay_zhongzhuan_2model.Equals(""))
                                    {
                                        if (!isResult.Equals(""))
                                            isResult += "\\\\n\\\\n";
                                        isResult += String.Format("请留意以下三条物流信息，疑似中转延误(第一和第三条信息的物流时间间隔{0}小时，超过您设定的{1}小时)\\\\n\\\\n{2}\\\\n\\\\n{3}\\\\n\\\\n{4}", Math.Round(diffSpanHourDoubleNext, 2), ruleJson["delay_zhongzhuan_time"], str2, str1, str3);
                                    }
                                }
                            }
                            // A pair whose gap reaches delay_stop_time is reported unless str1
                            // contains any of the three skip words or str2 contains the last one.
                            // The skip uses continue, which moves to the next pair.
                            if (diffSpanHourDouble >= int.Parse(ruleJson["delay_stop_time"].ToString()))
                            {
                                if (str1.IndexOf("暂存") != -1 || str1.IndexOf("代收") != -1 || str1.IndexOf("签收") != -1 || str2.IndexOf("签收") != -1)
                                {
                                    continue;
                                }
                                if (!isResult.Equals(""))
                                    isResult += "\\\\n\\\\n";
                                isResult += String.Format("疑似超时延误（物流时间间隔{0}小时，超过您设定的{1}小时）\\\\n\\\\n{2}\\\\n\\\\n{3}", Math.Round(diffSpanHourDouble, 2), ruleJson["delay_stop_time"], str2, str1);
                            }
                            else
                            {

                                // The two-entry paisong and zhongzhuan checks run only when the
                                // pair gap is below delay_stop_time. Here the first rule is
                                // matched against str1's text instead of str3's.
                                if (diffSpanHourDouble >= int.Parse(ruleJson["delay_paisong_time"].ToString()))
                                {
                                    string delay_paisong_1model = ruleJson["delay_paisong_1model"].ToString();
                                    delay_paisong_1model = delay_paisong_1model.Replace("XXX", ".+?");
                                    delay_paisong_1model = delay_paisong_1model.Replace("\r", "");
                                    delay_paisong_1model = delay_paisong_1model.Replace(" ", "");
                                    string[] delay_paisong_1modelArr = delay_paisong_1model.Split('\n');
                                    Match isPaiSong = null;
                                    for (int q = 0; q < delay_paisong_1modelArr.Length; q++)
                                    {
                                        isPaiSong = Regex.Match(str1Info, delay_paisong_1modelArr[q]);
                                        if (isPaiSong.Length > 0)
                                        {
                                            break;
                                        }
                                    }

                                    string delay_paisong_2model = ruleJson["delay_paisong_2model"].ToString();
                                    delay_paisong_2model = delay_paisong_2model.Replace("XXX", ".+?");
                                    delay_paisong_2model = delay_paisong_2model.Replace("\r", "");
                                    delay_paisong_2model = delay_paisong_2model.Replace(" ", "");
                                    string[] delay_paisong_2modelArr = delay_paisong_2model.Split('\n');
                                    Match isJianBie = null;
                                    for (int q = 0; q < delay_paisong_2modelArr.Length; q++)
                                    {
                                        isJianBie = Regex.Match(str2Info, delay_paisong_2modelArr[q]);
                                        if (isJianBie.Length > 0)
                                        {
                                            break;
                                        }
                                    }
                                    if (isJianBie.Length > 0 && isPaiSong.Length > 0 && !delay_paisong_1model.Equals("") && !delay_paisong_2model.Equals(""))
                                    {
                                        if (!isResult.Equals(""))
                                            isResult += "\\\\n\\\\n";
                                        isResult += String.Format("疑似派送延误(物流时间间隔{0}小时，超过您设定的{1}小时)\\\\n\\\\n{2}\\\\n\\\\n{3}", Math.Round(diffSpanHourDouble, 2), ruleJson["delay_paisong_time"], str2, str1);
                                    }
                                }
                                // Two-entry zhongzhuan check on the same pair gap, matching str1's
                                // text and str2's text.
                                if (diffSpanHourDouble >= int.Parse(ruleJson["delay_zhongzhuan_time"].ToString()))
                                {
                                    string delay_zhongzhuan_1model = ruleJson["delay_zhongzhuan_1model"].ToString();
                                    delay_zhongzhuan_1model = delay_zhongzhuan_1model.Replace("XXX", ".+?");
                                    delay_zhongzhuan_1model = delay_zhongzhuan_1model.Replace(" ", "");
                                    delay_zhongzhuan_1model = delay_zhongzhuan_1model.Replace("\r", "");
                                    string[] delay_zhongzhuan_1modelArr = delay_zhongzhuan_1model.Split('\n');
                                    Match isPaiSong = null;
                                    for (int q = 0; q < delay_zhongzhuan_1modelArr.Length; q++)
                                    {
                                        isPaiSong = Regex.Match(str1Info, delay_zhongzhuan_1modelArr[q]);
                                        if (isPaiSong.Length > 0)
                                        {
                                            break;
                                        }
                                    }

                                    string delay_zhongzhuan_2model = ruleJson["delay_zhongzhuan_2model"].ToString();
                                    delay_zhongzhuan_2model = delay_zhongzhuan_2model.Replace("XXX", ".+?");
                                    delay_zhongzhuan_2model = delay_zhongzhuan_2model.Replace(" ", "");
                                    delay_zhongzhuan_2model = delay_zhongzhuan_2model.Replace("\r", "");
                                    string[] delay_zhongzhuan_2modelArr = delay_zhongzhuan_2model.Split('\n');
                                    Match isJianBie = null;
                                    for (int q = 0; q < delay_zhongzhuan_2modelArr.Length; q++)
                                    {
                                        isJianBie = Regex.Match(str2Info, delay_zhongzhuan_2modelArr[q]);
                                        if (isJianBie.Length > 0)
                                        {
                                            break;
                                        }
                                    }
                                    if (isJianBie.Length > 0 && isPaiSong.Length > 0 && !delay_zhongzhuan_1model.Equals("") && !delay_zhongzhuan_2model.Equals(""))
                                    {
                                        if (!isResult.Equals(""))
                                            isResult += "\\\\n\\\\n";
                                        isResult += String.Format("疑似中转延误(第一和第三条信息的物流时间间隔{0}小时，超过您设定的{1}小时)\\\\n\\\\n{2}\\\\n\\\\n{3}", Math.Round(diffSpanHourDouble, 2), ruleJson["delay_zhongzhuan_time"], str2, str1);
                                    }
                                }
                            }
                        }
                        // delayCount counts rows with at least one finding, not individual
                        // findings.
                        if (!isResult.Equals(""))
                        {
                            delayCount++;
                            sqlArr.Add(String.Format("UPDATE 'task_item_{0}' SET delay_info = '{1}' WHERE id = {2};", orderRowInfo["id"], sqlEscape(isResult), viewDt.Rows[i]["id"]));
                        }
                        else
                        {
                            sqlArr.Add(String.Format("UPDATE 'task_item_{0}' SET delay_info = null WHERE id = {1};", orderRowInfo["id"], viewDt.Rows[i]["id"]));
                        }
                    }
                }
                //执行数据库语句
                Util.SQLite.ExecuteSqlTran(sqlArr);
                // The reload runs on a worker thread, so the summary message can appear before the
                // tabs are refreshed.
                tableInit();
                MessageBox.Show(String.Format("共找到【延误件{0}个】，【错分件{1}个】，结果仅供参考，谨慎判断", delayCount, cuofenCount), "提示");
            }
            catch (Exception ex)
            {
                // Any exception from parsing rules, times or patterns lands here. The queued
                // statements have not been executed at this point.
                Console.WriteLine(ex);
                MessageBox.Show("计算出现错误，请重试", "提示");
            }
        }
        /// <summary>
        /// A NULL column comes back as DBNull, whose ToString() is empty, so the second test is the
        /// one that catches missing results.
        /// </summary>
        private void btnYanwu(object sender, RoutedEventArgs e)
        {
            if (dataGrid.SelectedItem == null)
                return;
            DataRow row = ((DataRowView)dataGrid.SelectedItem).Row;
            if (row["delay_info"] == null || row["delay_info"].ToString().Equals(""))
            {
                MessageBox.Show("该条没有延误信息", "提示");
                return;
            }
            // Turns the stored backslash-backslash-n markers written by the analysis back into
            // line breaks for display.
            String delay_info = row["delay_info"].ToString().Replace("\\\\n", "\n");
            new OrderMessage("延误信息", String.Format("快递公司：{0}   单号：{1}\n\n==== 物流延误件判断信息 ====\n\n{2}\n\n==== 以下为完整物流信息 ====\n\n{3}", row["company"], row["order_number"], delay_info, row["info"])).ShowDialog();
        }
        /// <summary>
        /// Same as btnYanwu, but for the cuofen findings.
        /// </summary>
        private void btnCuofen(object sender, RoutedEventArgs e)
        {

            if (dataGrid.SelectedItem == null)
                return;
            DataRow row = ((DataRowView)dataGrid.SelectedItem).Row;
            if (row["cuofen_info"] == null || row["cuofen_info"].ToString().Equals(""))
            {
                MessageBox.Show("该条没有错分信息", "提示");
                return;
            }
            String cuofen_info = row["cuofen_info"].ToString().Replace("\\\\n", "\n");
            new OrderMessage("错分信息", String.Format("快递公司：{0}   单号：{1}\n\n==== 物流错分件判断信息 ====\n\n{2}\n\n==== 以下为完整物流信息 ====\n\n{3}", row["company"], row["order_number"], cuofen_info, row["info"])).ShowDialog();
        }
        private void btnCopy(object sender, RoutedEventArgs e)
        {
            if (dataGrid.SelectedItem == null)
                return;
            DataRow row = ((DataRowView)dataGrid.SelectedItem).Row;
            String copyStr = row["order_number"].ToString();
            // SetDataObject puts the order number on the clipboard as plain text.
            Clipboard.SetDataObject(copyStr);
            MessageBox.Show("单号 " + copyStr + " 已复制", "提示");
        }
        /// <summary>
        /// Copies the order numbers of the selected tab, each followed by '\n', including the last
        /// one.
        /// </summary>
        private void btnCopyNowAll(object sender, RoutedEventArgs e)
        {
            DataTable dt = viewDtArr[tabControl.SelectedIndex];
            String copyStr = "";
            foreach (DataRow dr in dt.Rows)
            {
                copyStr += dr["order_number"] + "\n";
            }
            Clipboard.SetDataObject(copyStr);
            MessageBox.Show(String.Format("当前页单号已复制，共{0}条", dt.Rows.Count), "提示");
        }
        /// <summary>
        /// Copies the task's stored order_text. The count shown comes from the header's count
        /// field, not from the copied text.
        /// </summary>
        private void btnCopyAll(object sender, RoutedEventArgs e)
        {
            String copyStr = orderRowInfo["order_text"].ToString();
            Clipboard.SetDataObject(copyStr);
            MessageBox.Show(String.Format("所有单号已复制，共{0}条", orderRowInfo["count"]), "提示");
        }

        private void Button_Click_wuliu(object sender, RoutedEventArgs e)
        {
            // The dialog is given the task's company. Only when it returns isOK does the task get
            // reset through Tool.wuliuReSet and reloaded.
            WuliuType wuliuType = new WuliuType(orderRowInfo["company"].ToString());
            wuliuType.ShowDialog();
            if (wuliuType.isOK)
            {
                Tool.wuliuReSet(orderRowInfo["company"].ToString(), orderRowInfo["id"].ToString());
                tableInit();
            }
        }

        /// <summary>
        /// Multi-key search over the whole task table, written into tab 8. queryKey is not changed,
        /// so the next reload rebuilds tab 8 from the last single-key search.
        /// </summary>
        private void queryOrderMoreKey(object sender, RoutedEventArgs e)
        {
            MoreKeyQuery moreKeyQuery = new MoreKeyQuery();
            moreKeyQuery.ShowDialog();
            if (!moreKeyQuery.isOK)
            {
                return;
            }
            String whereStr = "";
            // Blank lines are ignored. Each remaining key adds four LIKE conditions joined with
            // OR. MoreKeyQuery accepts only text with a non-blank line, so whereStr is never empty.
            String[] keyArray = moreKeyQuery.keyStr.Replace("\r", "").Split('\n');
            foreach (string key in keyArray)
            {
                if (key.Equals(""))
                {
                    continue;
                }
                // Each key is quote-escaped before it goes inside the single-quoted LIKE patterns.
                String safeKey = sqlEscape(key);
                if (!whereStr.Equals(""))
                {
                    whereStr += " OR ";
                }
                whereStr = whereStr + "order_number LIKE '%" + safeKey + "%' OR company LIKE '%" + safeKey + "%' OR info LIKE '%" + safeKey + "%' OR remark LIKE '%" + safeKey + "%'";
            }
            DataTable allDt = SolvaRen.Util.SQLite.GetDataTable(String.Format("SELECT * FROM task_item_{0} WHERE {1} ORDER BY id ASC;", orderRowInfo["id"], whereStr));
            // Database rows lack the display columns, so they are added here before binding, just
            // as in the normal load.
            allDt = tableCom(allDt);
            viewDtArr[8] = allDt;
            ((TabItem)tabControl.Items[8]).Header = "查找 " + viewDtArr[8].Rows.Count;
            dataGrid.ItemsSource = viewDtArr[8].DefaultView;
            tabControl.SelectedIndex = 8;
        }

        /// <summary>
        /// With no selected row the context menu is hidden. Otherwise the row is only written to
        /// the console.
        /// </summary>
        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            DataRowView rowView = (DataRowView)dataGrid.SelectedItem;
            if (rowView == null)
            {
                dataGridMenu.Visibility = Visibility.Collapsed;
                return;
            }
            Console.WriteLine(rowView.Row.ToString());
        }

        /// <summary>
        /// Selects the first row when the menu opens with nothing selected, so menu handlers that
        /// check SelectedItem have a row to act on.
        /// </summary>
        private void dataGridMenu_Opened(object sender, RoutedEventArgs e)
        {
            DataRowView rowView = (DataRowView)dataGrid.SelectedItem;
            if (rowView == null)
            {
                dataGrid.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Falls back to the first row like the menu does, then shows the same detail dialog as
        /// btnInfo.
        /// </summary>
        private void dataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            DataRowView rowView = (DataRowView)dataGrid.SelectedItem;
            if (rowView == null)
            {
                dataGrid.SelectedIndex = 0;
            }
            if (dataGrid.SelectedItem == null)
            {
                return;
            }
            DataRow row = ((DataRowView)dataGrid.SelectedItem).Row;
            new OrderMessage("物流信息", String.Format("快递公司：{0}   单号：{1}\n\n{2}", row["company"], row["order_number"], row["info"])).ShowDialog();
        }

        /// <summary>
        /// Reformats the time columns of every loaded table each time the checkbox is clicked.
        /// </summary>
        private void dayTime_Click(object sender, RoutedEventArgs e)
        {
            dayTimeEvent();
        }

        //时间在“X小时”和“X天X小时”之间切换
        private void dayTimeEvent()
        {
            // Rewrites time_com and new_time_to_now in place in every loaded table. When checked,
            // "50小时" becomes "2天2小时" (50 / 24 = 2, 50 % 24 = 2). When unchecked, "2天2小时" goes back
            // to 2 * 24 + 2 = "50小时". Values without 小时 are left as they are.
            if (dayTimeCheckBox.IsChecked.Value)
            {
                foreach (DataTable dt in viewDtArr)
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        String timeCom = dt.Rows[i]["time_com"].ToString();
                        String newTimeToNow = dt.Rows[i]["new_time_to_now"].ToString();
                        if (timeCom.Contains("小时"))
                        {
                            // Convert.ToInt32 needs the text left after removing 小时 to be a whole
                            // number, otherwise it throws.
                            int hours = Convert.ToInt32(timeCom.Replace("小时", ""));
                            int days = hours / 24;
                            int restHours = hours % 24;
                            timeCom = String.Format("{0}天{1}小时", days, restHours);
                        }
                        if (newTimeToNow.Contains("小时"))
                        {
                            int hours = Convert.ToInt32(newTimeToNow.Replace("小时", ""));
                            int days = hours / 24;
                            int restHours = hours % 24;
                            newTimeToNow = String.Format("{0}天{1}小时", days, restHours);
                        }
                        dt.Rows[i]["time_com"] = timeCom;
                        dt.Rows[i]["new_time_to_now"] = newTimeToNow;
                    }
                }
            }
            else
            {
                foreach (DataTable dt in viewDtArr)
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        String timeCom = dt.Rows[i]["time_com"].ToString();
                        String newTimeToNow = dt.Rows[i]["new_time_to_now"].ToString();
                        if (timeCom.Contains("天") && timeCom.Contains("小时"))
                        {
                            // The text before 天 gives the days and the text after it, with 小时
                            // removed, gives the remaining hours. Both must be whole numbers.
                            int days = Convert.ToInt32(timeCom.Split('天')[0]);
                            int restHours = Convert.ToInt32(timeCom.Split('天')[1].Replace("小时", ""));
                            int hours = days * 24 + restHours;
                            timeCom = String.Format("{0}小时", hours);
                        }
                        if (newTimeToNow.Contains("天") && newTimeToNow.Contains("小时"))
                        {
                            int days = Convert.ToInt32(newTimeToNow.Split('天')[0]);
                            int restHours = Convert.ToInt32(newTimeToNow.Split('天')[1].Replace("小时", ""));
                            int hours = days * 24 + restHours;
                            newTimeToNow = String.Format("{0}小时", hours);
                        }
                        dt.Rows[i]["time_com"] = timeCom;
                        dt.Rows[i]["new_time_to_now"] = newTimeToNow;
                    }
                }
            }
        }
    }
}
