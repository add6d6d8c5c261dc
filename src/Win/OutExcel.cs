/*
 * Exports the rows of a given DataTable of tracking records to an .xlsx file in a folder the user
 * picks. The constructor restores the detail mode, entry order and entry count from config.
 * Button_Click validates the count, asks for a folder, stores the choices in fields and config,
 * then starts outExcel on a new thread. outExcel builds the columns, fills one row per source row,
 * names and writes the file, opens Explorer on it and closes the window through the Dispatcher.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using SolvaRen.Util;

namespace SolvaRen.Win
{
    /// <summary>
    /// OutExcel.xaml 的交互逻辑
    /// </summary>
    public partial class OutExcel : Window
    {
        /// <summary>
        /// Source rows to export; they must carry order_number, company, info, delay_info,
        /// cuofen_info, remark, task_id and the other columns read in outExcel.
        /// </summary>
        DataTable dt;
        /// <summary>
        /// Chosen folder; outExcel appends the file name to it, so after an export it holds the
        /// full file path.
        /// </summary>
        private string path;
        /// <summary>
        /// Maximum number of per-entry column pairs in full mode; replaced from the input box on
        /// each export.
        /// </summary>
        private int infoCount = 20;
        /// <summary>
        /// When true the file name uses 收藏 instead of the task's company.
        /// </summary>
        private bool isStar = false;

        /// <summary>
        /// Selected indices are captured as strings on the UI thread before the export thread
        /// starts, so outExcel reads them without touching the combo boxes.
        /// </summary>
        private string wuliuTypeSelectedIndex;
        private string wuliuOrderSelectedIndex;

        public OutExcel(DataTable dt,bool isStar)
        {
            this.dt = dt;
            this.isStar = isStar;
            InitializeComponent();

            // The stored indices are parsed directly, so WULIU_TYPE and WULIU_ORDER must hold
            // integers; a missing WULIU_COUNT is defaulted to 20 and written back.
            wuliuType.SelectedIndex = int.Parse(Tool.getConfig("WULIU_TYPE"));
            wuliuOrder.SelectedIndex = int.Parse(Tool.getConfig("WULIU_ORDER"));
            if (Tool.getConfig("WULIU_COUNT") == null)
            {
                infoCountInput.Text = "20";
                Tool.saveConfig("WULIU_COUNT", "20");
            }
            else
            {
                infoCountInput.Text = (Tool.getConfig("WULIU_COUNT"));
            }
        }

        private void wuliuType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire while InitializeComponent is still building the window,
            // before infoCountView exists, hence the null check.
            if (infoCountView == null)
                return;
            // Index 0 is the short mode, which adds no per-entry columns, so the count input is
            // hidden.
            if ((sender as ComboBox).SelectedIndex == 0)
            {
                infoCountView.Visibility = Visibility.Collapsed;
            }
            else
            {
                infoCountView.Visibility = Visibility.Visible;
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The task and its company are read from the first row, so an empty page is not exported.
            if (dt.Rows.Count < 1)
            {
                MessageBox.Show("当前页没有可导出的单号", "提示");
                return;
            }
            // The dialog starts at the last export folder, and the folder picked is saved back as
            // the new default.
            System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
            dialog.SelectedPath = Tool.getConfig("EXCEL_OUT_PATH");
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                path = dialog.SelectedPath;
                Tool.saveConfig("EXCEL_OUT_PATH", path);
                loaddingGrid.Visibility = Visibility.Visible;
                mainGrid.Visibility = Visibility.Hidden;
                wuliuTypeSelectedIndex = wuliuType.SelectedIndex.ToString();
                wuliuOrderSelectedIndex = wuliuOrder.SelectedIndex.ToString();

                try
                {
                    // A count that does not parse or is 1 or less, e.g. "abc" or "1", restores the
                    // form, shows a warning and saves no settings.
                    infoCount = int.Parse(infoCountInput.Text);
                    if (infoCount <= 1)
                    {
                        throw new Exception();
                    }
                }
                catch (Exception)
                {
                    loaddingGrid.Visibility = Visibility.Hidden;
                    mainGrid.Visibility = Visibility.Visible;
                    MessageBox.Show("请输入正确的最大物流条数", "提示");
                    return;
                }
                Tool.saveConfig("WULIU_COUNT", infoCountInput.Text);
                Tool.saveConfig("WULIU_TYPE", wuliuTypeSelectedIndex);
                Tool.saveConfig("WULIU_ORDER", wuliuOrderSelectedIndex);

                // outExcel runs off the UI thread and returns to it through the Dispatcher only to
                // restore the grids and close.
                Thread th = new Thread(outExcel);
                th.Start();
            }

        }

        public void outExcel()
        {
            DataTable excelData = new DataTable();
            excelData.Columns.Add("快递单号", Type.GetType("System.String"));
            excelData.Columns.Add("快递公司", Type.GetType("System.String"));
            excelData.Columns.Add("物流条数", Type.GetType("System.String"));
            excelData.Columns.Add("所在省", Type.GetType("System.String"));
            excelData.Columns.Add("所在城市", Type.GetType("System.String"));
            excelData.Columns.Add("第一条物流时间", Type.GetType("System.String"));
            excelData.Columns.Add("第一条物流", Type.GetType("System.String"));
            excelData.Columns.Add("最新一条物流时间", Type.GetType("System.String"));
            excelData.Columns.Add("最新一条物流", Type.GetType("System.String"));
            excelData.Columns.Add("物流状态", Type.GetType("System.String"));
            excelData.Columns.Add("时效", Type.GetType("System.String"));
            excelData.Columns.Add("物流停滞时间", Type.GetType("System.String"));
            excelData.Columns.Add("重量", Type.GetType("System.String"));
            excelData.Columns.Add("签收时间", Type.GetType("System.String"));
            excelData.Columns.Add("签收信息", Type.GetType("System.String"));
            excelData.Columns.Add("是否延误", Type.GetType("System.String"));
            excelData.Columns.Add("延误信息", Type.GetType("System.String"));
            excelData.Columns.Add("是否错分", Type.GetType("System.String"));
            excelData.Columns.Add("错分信息", Type.GetType("System.String"));
            excelData.Columns.Add("备注", Type.GetType("System.String"));

            // Full mode (index 1) adds infoCount column pairs; e.g. 20 gives 第1条… through 第20条…,
            // 40 extra columns.
            if(wuliuTypeSelectedIndex.Equals("1"))
            {
                for (int j = 0; j < infoCount; j++)
                {
                    excelData.Columns.Add(string.Format("第{0}条物流信息时间", j + 1), Type.GetType("System.String"));
                    excelData.Columns.Add(string.Format("第{0}条物流信息", j + 1), Type.GetType("System.String"));
                }
            }

            for (int i = 0; i < dt.Rows.Count; i++)
            {
                DataRow dr = excelData.NewRow();
                dr["快递单号"] = dt.Rows[i]["order_number"].ToString();
                dr["快递公司"] = dt.Rows[i]["company"].ToString();
                dr["重量"] = dt.Rows[i]["zhongliang"].ToString();
                dr["物流条数"] = dt.Rows[i]["info_count"].ToString();
                dr["签收时间"] = dt.Rows[i]["qianshou_time"].ToString();
                dr["签收信息"] = dt.Rows[i]["qianshou_info"].ToString();
                dr["所在省"] = dt.Rows[i]["now_province"].ToString();
                dr["所在城市"] = dt.Rows[i]["now_city"].ToString();
                string firstWl = "";
                string lastWl = "";
                string[] infoList = { "" };
                // Text of 5 characters or fewer counts as no tracking; infoList stays a single
                // empty string, so full mode later skips it and leaves those columns empty.
                string max_info = dt.Rows[i]["info"].ToString();
                if (max_info.Equals("") || max_info.Length < 6) {
                    max_info = "无物流";
                    dr["第一条物流时间"] = "无物流";
                    dr["第一条物流"] = "无物流";
                    dr["最新一条物流时间"] = "无物流";
                    dr["最新一条物流"] = "无物流";
                } else {
                    // The last two characters are dropped before splitting on blank lines, so text
                    // ending in the separator gives no empty last entry. E.g. "t2|b\n\nt1|a\n\n"
                    // becomes ["t2|b", "t1|a"]: the first-entry columns get t1 and a, the
                    // latest-entry columns t2 and b.
                    max_info = max_info.Substring(0, max_info.Length - 2);
                    infoList = Regex.Split(max_info, "\\n\\n", RegexOptions.IgnoreCase);
                    firstWl = infoList[0];
                    lastWl = infoList[infoList.Length - 1];
                    // Because the list is newest first, the last element fills the first-entry
                    // columns and element 0 fills the latest-entry columns. An entry without a '|'
                    // has no time and is written whole as the text.
                    if (lastWl.IndexOf('|') == -1)
                        lastWl = "|" + lastWl;
                    if (firstWl.IndexOf('|') == -1)
                        firstWl = "|" + firstWl;
                    // The part before the first '|' is the time and the part between the first and
                    // second '|' is the text.
                    dr["第一条物流时间"] = lastWl.Split('|')[0];
                    dr["第一条物流"] = lastWl.Split('|')[1];
                    dr["最新一条物流时间"] = firstWl.Split('|')[0];
                    dr["最新一条物流"] = firstWl.Split('|')[1];
                }
                dr["物流状态"] = dt.Rows[i]["type"].ToString();
                dr["时效"] = dt.Rows[i]["time_com"].ToString();
                dr["物流停滞时间"] = dt.Rows[i]["new_time_to_now"].ToString();
                // An empty delay_info means not delayed; otherwise the stored text is used, with
                // each literal backslash-backslash-n sequence turned into a line break.
                if (dt.Rows[i]["delay_info"].ToString().Equals(""))
                {
                    dr["是否延误"] = "否";
                    dr["延误信息"] = "未延误";
                }
                else
                {
                    dr["是否延误"] = "是";
                    dr["延误信息"] = dt.Rows[i]["delay_info"].ToString().Replace("\\\\n", "\n");
                }
                // cuofen_info follows the same empty or non-empty rule as delay_info.
                if (dt.Rows[i]["cuofen_info"].ToString().Equals(""))
                {
                    dr["是否错分"] = "否";
                    dr["错分信息"] = "未错分";
                }
                else
                {
                    dr["是否错分"] = "是";
                    dr["错分信息"] = dt.Rows[i]["cuofen_info"].ToString().Replace("\\\\n", "\n");
                }
                dr["备注"] = dt.Rows[i]["remark"].ToString();
                // Order index 0 keeps the stored order; any other index reverses infoList, which
                // affects only the per-entry columns, since the first and latest columns were
                // already filled.
                if(!wuliuOrderSelectedIndex.Equals("0"))
                {
                    Array.Reverse(infoList);
                }
                if (wuliuTypeSelectedIndex.Equals("1"))
                {
                    // Entry j goes to column pair j+1. The loop stops at the shorter of infoCount
                    // and the list, so entries beyond infoCount are dropped and empty entries
                    // leave their pair blank.
                    for (int j = 0; j < infoCount; j++)
                    {
                        if (j >= infoList.Length)
                        {
                            break;
                        }
                        if (infoList[j].Equals(""))
                        {
                            continue;
                        }
                        try
                        {
                            dr[string.Format("第{0}条物流信息时间", j + 1)] = infoList[j].Split('|')[0];
                            dr[string.Format("第{0}条物流信息", j + 1)] = infoList[j].Split('|')[1];
                        }
                        catch (Exception)
                        {
                            // An entry without a '|' takes its time from the previous entry, if any, and
                            // is written whole as the text.
                            dr[string.Format("第{0}条物流信息时间", j + 1)] = j > 0 ? infoList[j-1].Split('|')[0] : "";
                            dr[string.Format("第{0}条物流信息", j + 1)] = infoList[j];
                        }
                    }
                }
                excelData.Rows.Add(dr);
            }
            string outDateStr = DateTime.Now.ToString("yyyy年M月d日H点m分");
            // The task is looked up by the task_id of the first row, so all rows are treated as
            // one task.
            DataTable task = SQLite.GetDataTable("SELECT * FROM task WHERE id = " + Convert.ToInt64(this.dt.Rows[0]["task_id"]) + ";");
            string company = "收藏";
            if (!isStar)
            {
                company = task.Rows[0]["company"].ToString();
                // Any company name containing EMS is written as 邮政EMS in the file name.
                if (company.IndexOf("EMS") != -1)
                    company = "邮政EMS";
            }
            // The file name is company, row count, 条_, timestamp, then order (倒序 for index 1, else
            // 顺序) and mode (完整版 for index 1, else 精简版) in full-width brackets.
            path += "\\"+company + this.dt.Rows.Count.ToString()+ "条_"+ outDateStr + "（"+(wuliuOrderSelectedIndex == "1"?"倒序":"顺序")+(wuliuTypeSelectedIndex == "1" ? "完整版" : "精简版") + "）.xlsx";
            Tool.CreateExcel(excelData,path);

            MessageBox.Show("已导出到目录" + path,"提示");
            Process pr = new Process();
            pr.StartInfo.FileName = "explorer.exe";
            pr.StartInfo.Arguments = " /select, " + path;
            pr.Start();
            // Controls belong to the UI thread, so restoring the grids and closing go through
            // Dispatcher.Invoke.
            this.Dispatcher.Invoke(new Action(() => {
                loaddingGrid.Visibility = Visibility.Hidden;
                mainGrid.Visibility = Visibility.Visible;
                this.Close();
            }));
        }


    }
}
