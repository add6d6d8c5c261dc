/*
 * End-to-end tests of QueryQueue against Env.Server. Each test registers tracking histories with
 * Env.Server.Couriers, creates a task, runs the queue, and reads the results back from the task
 * table and the per-task task_item_ table. They check how rows get their type, location and
 * elapsed hours, and how a failed batch leaves rows unqueried and the task waiting. They also
 * check how paid count gates creating and requeueing, and how a favourites-update task rewrites
 * task_star.
 */
using SolvaRen.Controller;
using SolvaRen.Util;
using System.Data;
using Xunit;

namespace SolvaRen.Tests
{
    public class QueueTests
    {
        /// <summary>
        /// Rows[0] throws when the number is absent, so a missing row fails the test.
        /// </summary>
        private static DataRow Row(long taskId, string order)
        {
            return SQLite.GetDataTable("SELECT * FROM task_item_" + taskId + " WHERE order_number = @p0;", order).Rows[0];
        }

        private static DataRow LastTask()
        {
            // The highest id is the task created most recently in the test.
            return SQLite.GetDataTable("SELECT * FROM task ORDER BY id DESC LIMIT 1;").Rows[0];
        }

        [Fact]
        public void ZhongTongTaskRunsToTypedRows()
        {
            // Thirteen numbers are queried below: three named ones plus ten generated ones.
            Env.SignIn(13);
            Env.Server.Couriers.Add("ZT100", "中通", "", new[] { "2026-12-03 10:00:00", "快件已签收，签收人：本人", "广东省", "深圳市" },
                new[] { "2026-12-01 08:00:00", "快件已揽收", "浙江省", "杭州市" });
            Env.Server.Couriers.Add("ZT101", "中通", "", new[] { "2026-12-02 09:00:00", "快件已退回寄件人", "浙江省", "杭州市" },
                new[] { "2026-12-01 09:00:00", "快件已揽收", "浙江省", "杭州市" });
            // both batches of these numbers have a data_digest with a '+', which a form body must encode
            string more = "";
            for (int i = 0; i < 10; i++) more += "ZT50" + i + "\n";
            Assert.True((bool)QueryQueue.createTask("zto", "中通", "ZT100\r\nZT101\r\nZT999\r\n" + more, "", "")["success"]);
            // The assertions follow immediately, so runQueue finishes its work before returning.
            QueryQueue.runQueue();

            DataRow task = LastTask();
            long id = (long)task["id"];
            // Completion shows as rate 100% and a complete_time other than WAITING.
            Assert.Equal("100%", task["rate"]);
            Assert.NotEqual(QueryQueue.WAITING, task["complete_time"]);
            DataRow signed = Row(id, "ZT100");
            Assert.Equal("已签收", signed["type"]);
            Assert.Equal(2L, signed["info_count"]);
            Assert.Equal("2026-12-01 08:00:00", signed["send_time"]);
            // The oldest and newest events lie 50 hours apart, and time_com reports that span in
            // whole hours.
            Assert.Equal("50小时", signed["time_com"]);
            Assert.Equal("广东省", signed["now_province"]);
            Assert.StartsWith("2026-12-03 10:00:00 | 快件已签收", signed["info"].ToString());
            // ZT101's newest event contains 退回, a default exception keyword.
            Assert.Equal("异常件", Row(id, "ZT101")["type"]);
            // ZT999 has no registered history, so it is typed 无物流 and keeps the task's company
            // name.
            Assert.Equal("无物流", Row(id, "ZT999")["type"]);
            Assert.Equal("中通", Row(id, "ZT999")["company"]);
            // All 13 numbers, including the unknown one, end in state '1'.
            Assert.Equal("13", SQLite.GetSingle("SELECT count(*) FROM task_item_" + id + " WHERE state = '1';").ToString());
        }

        [Fact]
        public void JiTuTaskRunsToTypedRows()
        {
            Env.SignIn(10);
            Env.Server.Couriers.Add("JT200", "极兔", "", new[] { "2026-12-04 12:00:00", "快件已放入驿站代收点", "江苏省", "南京市", "代收" },
                new[] { "2026-12-02 12:00:00", "快件已揽收", "上海市", "上海市", "揽收" });
            Env.Server.Couriers.Add("JT201", "极兔", "", new[] { "2026-12-03 12:00:00", "快件到达南京转运中心", "江苏省", "南京市", "到件" });
            QueryQueue.createTask("jitu", "极兔", "JT200\nJT201\n", "", "");
            QueryQueue.runQueue();

            long id = (long)LastTask()["id"];
            // The newest event mentions 代收, which matches the collection keyword; JT201 matches
            // nothing and stays 运输中.
            Assert.Equal("代收", Row(id, "JT200")["type"]);
            Assert.Equal("南京市", Row(id, "JT200")["now_city"]);
            // There are 48 hours between the two registered events.
            Assert.Equal("48小时", Row(id, "JT200")["time_com"]);
            Assert.Equal("运输中", Row(id, "JT201")["type"]);
        }

        [Fact]
        public void FengWangTaskSendsThePhoneDigitsAndRunsToTypedRows()
        {
            Env.SignIn(10);
            Env.Server.Couriers.Add("FW300", "丰网", "13800001234", new[] { "2026-12-05 18:00:00", "已签收，感谢使用", "四川省", "成都市" },
                new[] { "2026-12-05 08:00:00", "顺丰速运已收取快件", "重庆市", "重庆市" });
            // 1234 matches the last four digits of the phone registered for FW300.
            QueryQueue.createTask("fengwang", "丰网", "FW300\n", "1234", "");
            QueryQueue.runQueue();

            DataRow row = Row((long)LastTask()["id"], "FW300");
            Assert.Equal("已签收", row["type"]);
            Assert.Equal(2L, row["info_count"]);
            Assert.Equal("成都市", row["now_city"]);
            // The two events lie 10 hours apart.
            Assert.Equal("10小时", row["time_com"]);
            Assert.Equal("2026-12-05 18:00:00", row["new_time"]);
        }

        [Fact]
        public void AutoTaskRunsWithTheStandInsTokenAndStaysUnqueriedWithAWrongOne()
        {
            Env.SignIn(10);
            Env.Server.Couriers.Add("YT800", "圆通速递", "", new[] { "2026-12-05 09:00:00", "快件已被驿站代收", "湖北省", "武汉市" },
                new[] { "2026-12-04 09:00:00", "快件已揽收", "广东省", "广州市" });
            QueryQueue.createTask("auto", "智能识别", "YT800\nYT801\n", "", "");
            // Without a token the auto task does not complete.
            QueryQueue.runQueue();
            Assert.Equal(QueryQueue.WAITING, LastTask()["complete_time"]);
            // A wrong token leaves YT800 at state 0 and the task still waiting.
            QueryQueue.runQueue("wrong" + Env.Server.Couriers.BaiduToken);
            long id = (long)LastTask()["id"];
            Assert.Equal("0", Row(id, "YT800")["state"]);
            Assert.Equal(QueryQueue.WAITING, LastTask()["complete_time"]);

            QueryQueue.runQueue(Env.Server.Couriers.BaiduToken);
            DataRow row = Row(id, "YT800");
            // With the right token the recognised courier replaces 智能识别; the unmatched YT801 keeps
            // 智能识别 and becomes 无物流.
            Assert.Equal("圆通速递", row["company"]);
            Assert.Equal("代收", row["type"]);
            Assert.Equal("24小时", row["time_com"]);
            Assert.Equal("无物流", Row(id, "YT801")["type"]);
            Assert.Equal("智能识别", Row(id, "YT801")["company"]);
            Assert.NotEqual(QueryQueue.WAITING, LastTask()["complete_time"]);
        }

        [Fact]
        public void FailedBatchStaysUnqueriedAndItsTaskQueued()
        {
            Env.SignIn(10);
            Env.Server.Couriers.Add("JT400", "极兔", "", new[] { "2026-12-03 12:00:00", "快件到达转运中心", "江苏省", "南京市" });
            QueryQueue.createTask("jitu", "极兔", "JT400\n", "", "");
            // Pointing the courier URL at a closed endpoint makes the batch fail.
            Tool.saveConfig("JITU_API_URL", Env.Server.Url + "/closed");
            QueryQueue.runQueue();

            DataRow task = LastTask();
            Assert.Equal(QueryQueue.WAITING, task["complete_time"]);
            // The failed batch counts as no progress: rate stays 0% and the number stays at state
            // 0, so the next run retries it.
            Assert.Equal("0%", task["rate"]);
            Assert.Equal("0", Row((long)task["id"], "JT400")["state"]);

            // Restoring the endpoint lets the same task finish on the next run.
            Tool.saveConfig("JITU_API_URL", Env.Server.Url + "/jitu");
            QueryQueue.runQueue();
            Assert.Equal("运输中", Row((long)task["id"], "JT400")["type"]);
            Assert.NotEqual(QueryQueue.WAITING, LastTask()["complete_time"]);
        }

        [Fact]
        public void TaskIsRefusedWithoutPaidCountAndNothingIsWritten()
        {
            Env.SignIn(0);
            var json = QueryQueue.createTask("zto", "中通", "ZT100\n", "", "");
            Assert.False((bool)json["success"]);
            Assert.Contains("次数不足", json["message"].ToString());
            Assert.Equal("0", SQLite.GetSingle("SELECT count(*) FROM task;").ToString());
        }

        [Fact]
        public void RequeueOfOneCategoryQueuesJustThoseRows()
        {
            // A count of 3 covers exactly the three numbers, so the requeue below fails until one
            // more is given.
            string phone = Env.SignIn(3);
            Env.Server.Couriers.Add("JT600", "极兔", "", new[] { "2026-12-04 12:00:00", "快件已签收", "江苏省", "南京市", "签收" });
            Env.Server.Couriers.Add("JT601", "极兔", "", new[] { "2026-12-04 12:00:00", "快件到达转运中心", "江苏省", "南京市" });
            QueryQueue.createTask("jitu", "极兔", "JT600\nJT601\nJT602\n", "", "");
            QueryQueue.runQueue();
            long id = (long)LastTask()["id"];

            // A refused requeue leaves the finished task's complete_time unchanged.
            Assert.False((bool)QueryQueue.requeueTask(id.ToString(), 5)["success"]);
            Assert.NotEqual(QueryQueue.WAITING, LastTask()["complete_time"]);
            Env.Server.Service.GiveCount(phone, 1);
            Assert.True((bool)QueryQueue.requeueTask(id.ToString(), 5)["success"]);
            Assert.Equal(QueryQueue.WAITING, LastTask()["complete_time"]);
            // Category 5 here selects only JT601, the in-transit row; the signed row and the
            // no-logistics row keep state '1'.
            Assert.Equal(new[] { "1", "0", "1" }, new[] { Row(id, "JT600")["state"], Row(id, "JT601")["state"], Row(id, "JT602")["state"] });

            // A newer history for JT601 is registered before the requeued run.
            Env.Server.Couriers.Add("JT601", "极兔", "", new[] { "2026-12-05 12:00:00", "快件已放入代收点", "江苏省", "南京市", "代收" });
            QueryQueue.runQueue();
            Assert.Equal("代收", Row(id, "JT601")["type"]);
            Assert.NotEqual(QueryQueue.WAITING, LastTask()["complete_time"]);
        }

        [Fact]
        public void FinishedFavouritesUpdateRefreshesTheStarredRows()
        {
            Env.SignIn(10);
            Env.Server.Couriers.Add("JT700", "极兔", "", new[] { "2026-12-03 12:00:00", "快件到达转运中心", "江苏省", "南京市" });
            QueryQueue.createTask("jitu", "极兔", "JT700\n", "", "");
            QueryQueue.runQueue();
            long first = (long)LastTask()["id"];
            // Stars every row of the first task with remark 留意, copying task_id from the item
            // table.
            SQLite.ExecuteSql("INSERT INTO task_star (task_id, order_number, company, info, type, remark) SELECT task_id, order_number, company, info, type, '留意' FROM task_item_" + first + ";");

            Env.Server.Couriers.Add("JT700", "极兔", "", new[] { "2026-12-05 12:00:00", "快件已签收", "江苏省", "苏州市", "签收" },
                new[] { "2026-12-03 12:00:00", "快件到达转运中心", "江苏省", "南京市" });
            // The remark 收藏物流更新 makes this task refresh task_star rows in place; each star keeps
            // its remark and the first task's id.
            QueryQueue.createTask("jitu", "极兔", "JT700\n", "", "收藏物流更新");
            QueryQueue.runQueue();

            DataRow star = SQLite.GetDataTable("SELECT * FROM task_star;").Rows[0];
            Assert.Equal("已签收", star["type"]);
            Assert.Equal("苏州市", star["now_city"]);
            Assert.Equal(2L, star["info_count"]);
            Assert.Equal("留意", star["remark"]);
            Assert.Equal(first, star["task_id"]);
        }
    }
}
