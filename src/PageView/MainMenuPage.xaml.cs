using Newtonsoft.Json.Linq;
using SolvaRen.API;
using SolvaRen.Controller;
using SolvaRen.Util;
using SolvaRen.Win;
using System;
using System.Data;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace SolvaRen.PageView
{
    /// <summary>
    /// MainMenuPage.xaml 的交互逻辑：账号信息、新建查询、任务列表
    /// </summary>
    public partial class MainMenuPage : Page
    {
        private MainWindow parentWindows;
        private JArray vipMenu = new JArray();

        public MainMenuPage(MainWindow parentWindows)
        {
            InitializeComponent();
            this.parentWindows = parentWindows;
            //每次显示主菜单时刷新账号信息（重新登录后页面是同一个）
            Loaded += (sender, e) => showAccount();
            loadTasks();
            loadVipMenu();
            //查询进行中时刷新任务进度
            new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(2000);
                    if (Common.needUpdateRate)
                    {
                        Dispatcher.Invoke(new Action(loadTasks));
                    }
                }
            }) { IsBackground = true }.Start();
            Dispatcher.BeginInvoke(new Action(startQueue));
        }

        private void showAccount()
        {
            accountLabel.Content = string.Format("账号：{0}    剩余查询次数：{1}", Common.userPhone, APIUtil.userInfo?["query_count"]);
        }

        public void loadTasks()
        {
            object id = taskGrid.SelectedValue;
            taskGrid.ItemsSource = SQLite.GetDataTable("SELECT * FROM task ORDER BY id DESC;").DefaultView;
            taskGrid.SelectedValue = id;
        }

        /// <summary>
        /// 在后台线程运行查询队列，结束后刷新列表。有智能识别任务排队时，先从网页取得查询凭证
        /// </summary>
        private void startQueue()
        {
            string token = "";
            if (SQLite.GetSingle("SELECT count(*) FROM task WHERE complete_time = @p0 AND company_code = 'auto';", QueryQueue.WAITING).ToString() != "0")
            {
                ApiWeb apiWeb = new ApiWeb(Tool.getConfig("BAIDU_TOKEN_URL"));
                Thread tokenThread = new Thread(apiWeb.queryToken) { IsBackground = true };
                tokenThread.Start();
                apiWeb.ShowDialog();
                token = apiWeb.baiduToken;
                if (token.Equals(""))
                {
                    tokenThread.Abort();
                    MessageBox.Show("未能获取智能识别的查询凭证，智能识别任务将继续排队", "提示");
                }
            }
            new Thread(() =>
            {
                QueryQueue.runQueue(token);
                Dispatcher.Invoke(new Action(loadTasks));
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// 任务排队后：刷新剩余次数与列表，启动队列
        /// </summary>
        private void queued()
        {
            if (!APIUtil.getUserInfo())
            {
                parentWindows.changePage("login");
                return;
            }
            showAccount();
            loadTasks();
            startQueue();
        }

        private void queryButton_Click(object sender, RoutedEventArgs e)
        {
            if (Tool.splitLines(orderText.Text).Count < 1)
            {
                MessageBox.Show("请输入需要查询的快递单号", "提示");
                return;
            }
            ComboBoxItem item = (ComboBoxItem)companyBox.SelectedItem;
            var json = QueryQueue.createTask(item.Tag.ToString(), item.Content.ToString(), orderText.Text, phoneText.Text.Trim(), "");
            if (!(bool)json["success"])
            {
                MessageBox.Show(json["message"].ToString(), "提示");
                return;
            }
            orderText.Text = "";
            queued();
        }

        /// <summary>
        /// 选中的任务；尚未开始查询的任务没有单号表，不能打开
        /// </summary>
        private DataRow selectedTask()
        {
            DataRowView rowView = taskGrid.SelectedItem as DataRowView;
            if (rowView == null)
            {
                MessageBox.Show("请选择任务", "提示");
                return null;
            }
            if (!QueryQueue.itemsMade(rowView.Row["id"]))
            {
                MessageBox.Show("该任务尚未开始查询，请稍候", "提示");
                return null;
            }
            return rowView.Row;
        }

        private void openButton_Click(object sender, RoutedEventArgs e)
        {
            DataRow row = selectedTask();
            if (row == null) return;
            DataTable order = row.Table.Clone();
            order.ImportRow(row);
            new OrderInfo(order).Show();
        }

        private void chongChaButton_Click(object sender, RoutedEventArgs e)
        {
            DataRow row = selectedTask();
            if (row == null) return;
            ChongChaSelect select = new ChongChaSelect(row["id"].ToString());
            select.ShowDialog();
            if (!select.isOK) return;
            var json = QueryQueue.requeueTask(row["id"].ToString(), select.selectIndex);
            if (!(bool)json["success"])
            {
                MessageBox.Show(json["message"].ToString(), "提示");
                return;
            }
            queued();
        }

        private void starButton_Click(object sender, RoutedEventArgs e)
        {
            StarInfo starInfo = new StarInfo(SQLite.GetDataTable("SELECT * FROM task_star;"));
            starInfo.ShowDialog();
            if (starInfo.needUpdate)
            {
                queued();
            }
        }

        private void loadVipMenu()
        {
            var json = APIUtil.getVipMenu();
            if (!(bool)json["success"]) return;
            vipMenu = (JArray)json["data"];
            foreach (JObject plan in vipMenu)
            {
                vipBox.Items.Add(plan["price"].ToString().Equals("") ? plan["name"].ToString() : string.Format("{0}  ￥{1}", plan["name"], plan["price"]));
            }
            vipBox.SelectedIndex = 0;
        }

        /// <summary>
        /// 开通会员：没有固定价格的套餐由用户输入金额，扫码支付后查询订单
        /// </summary>
        private void vipButton_Click(object sender, RoutedEventArgs e)
        {
            if (vipBox.SelectedIndex < 0)
            {
                MessageBox.Show("请选择会员套餐", "提示");
                return;
            }
            JObject plan = (JObject)vipMenu[vipBox.SelectedIndex];
            string price = plan["price"].ToString();
            if (price.Equals(""))
            {
                PriceInput priceInput = new PriceInput();
                priceInput.ShowDialog();
                if (!priceInput.isOK) return;
                price = priceInput.number.ToString();
            }
            ComboBoxItem payType = (ComboBoxItem)payTypeBox.SelectedItem;
            var json = APIUtil.vipPay(payType.Tag.ToString(), plan["id"].ToString(), price);
            if (!(bool)json["success"])
            {
                MessageBox.Show(json["message"].ToString(), "提示");
                return;
            }
            PayQCode payQCode = new PayQCode(json["data"]["code"].ToString(), payType.Content.ToString());
            payQCode.ShowDialog();
            if (!payQCode.isOK) return;
            var order = APIUtil.getVipOrder();
            MessageBox.Show(order["message"].ToString(), "提示");
            if ((bool)order["success"])
            {
                if (!APIUtil.getUserInfo())
                {
                    parentWindows.changePage("login");
                    return;
                }
                showAccount();
            }
        }
    }
}
