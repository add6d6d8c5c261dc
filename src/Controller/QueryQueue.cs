using Newtonsoft.Json.Linq;
using SolvaRen.API;
using SolvaRen.KuaiDi;
using SolvaRen.Util;
using System;
using System.Collections.Generic;
using System.Data;

namespace SolvaRen.Controller
{
    /// <summary>
    /// 查询队列：complete_time 为“等待检查”的任务排队，按各快递的单次数量分批查询
    /// </summary>
    class QueryQueue
    {
        public const string WAITING = "等待检查";
        private static readonly object runLock = new object();

        // 重新查询的九个类别，顺序与 ChongChaSelect 的 countList 相同
        public static readonly string[] CATEGORY_WHERE = {
            "1 = 1", "type = '无物流'", "info_count = 1", "info_count < 3", "info_count < 5",
            "type = '运输中'", "type = '已签收'", "type = '代收'", "type = '异常件'" };

        private static string now()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }

        /// <summary>
        /// 任务的单号表是否已建好（任务首次运行时建表）
        /// </summary>
        public static bool itemsMade(object taskId)
        {
            return SQLite.GetSingle("SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = @p0;", "task_item_" + taskId).ToString() != "0";
        }

        /// <summary>
        /// 创建任务：先申请批量查询，成功后才写入任务记录；返回服务端的结果
        /// </summary>
        public static JObject createTask(string companyCode, string company, string orderText, string phoneText, string remark)
        {
            List<string> orders = Tool.splitLines(orderText);
            JObject json = APIUtil.pushSearchOrderLog(orders.Count, company, orderText);
            if (!(bool)json["success"])
            {
                return json;
            }
            string mark = Tool.md5(Common.userPhone + "_" + Tool.GetTimeStamp(false));
            SQLite.ExecuteSql(@"INSERT INTO task (create_time, company_code, company, count, rate, pay_info, remark, mark, order_text, complete_time, phone_text, user_phone)
                VALUES (@p0, @p1, @p2, @p3, '0%', '作废', @p4, @p5, @p6, @p7, @p8, @p9);",
                now(), companyCode, company, orders.Count, remark, mark, string.Join("\n", orders) + "\n", WAITING, phoneText, Common.userPhone);
            return json;
        }

        /// <summary>
        /// 重新查询某类别：申请该类别的查询次数，成功后这些单号回到未查询，任务重新排队
        /// </summary>
        public static JObject requeueTask(string taskId, int selectIndex)
        {
            string table = "task_item_" + long.Parse(taskId);
            DataTable rows = SQLite.GetDataTable("SELECT order_number FROM " + table + " WHERE " + CATEGORY_WHERE[selectIndex] + ";");
            List<string> orders = new List<string>();
            foreach (DataRow row in rows.Rows) orders.Add(row["order_number"].ToString());
            object company = SQLite.GetSingle("SELECT company FROM task WHERE id = @p0;", long.Parse(taskId));
            JObject json = APIUtil.pushSearchOrderLog(orders.Count, company?.ToString(), string.Join("\n", orders) + "\n");
            if (!(bool)json["success"])
            {
                return json;
            }
            SQLite.ExecuteSqlTran(new List<KeyValuePair<string, object[]>> {
                new KeyValuePair<string, object[]>("UPDATE " + table + " SET state = '0' WHERE " + CATEGORY_WHERE[selectIndex] + ";", new object[0]),
                new KeyValuePair<string, object[]>("UPDATE task SET complete_time = @p0 WHERE id = @p1;", new object[] { WAITING, long.Parse(taskId) }) });
            return json;
        }

        /// <summary>
        /// 依次运行排队中的任务；同一时间只运行一个队列。智能识别任务需要 baiduToken，没有时继续排队
        /// </summary>
        public static void runQueue(string baiduToken = "")
        {
            lock (runLock)
            {
                DataTable tasks = SQLite.GetDataTable("SELECT * FROM task WHERE complete_time = @p0 ORDER BY id ASC;", WAITING);
                foreach (DataRow task in tasks.Rows)
                {
                    if (task["company_code"].ToString() != "auto" || baiduToken != "")
                    {
                        runTask(task, baiduToken);
                    }
                }
            }
        }

        private static void runTask(DataRow task, string baiduToken)
        {
            long id = Convert.ToInt64(task["id"]);
            string table = "task_item_" + id;
            if (!itemsMade(id))
            {
                var sqlList = new List<KeyValuePair<string, object[]>>();
                sqlList.Add(new KeyValuePair<string, object[]>("CREATE TABLE " + table + @" (id INTEGER PRIMARY KEY AUTOINCREMENT, task_id INTEGER,
                    order_number TEXT, company TEXT, query_time TEXT, send_time TEXT, new_time TEXT, info_count INTEGER, info TEXT, type TEXT,
                    state TEXT, time_com TEXT, send_time_to_now TEXT, new_time_to_now TEXT, now_province TEXT, now_city TEXT, delay_info TEXT,
                    cuofen_info TEXT, remark TEXT, is_star char(1), qianshou_time char(20), qianshou_info TEXT, zhongliang char(20));", new object[0]));
                foreach (string order in Tool.splitLines(task["order_text"].ToString()))
                {
                    sqlList.Add(new KeyValuePair<string, object[]>("INSERT INTO " + table + " (task_id, order_number, company, info_count, state, is_star) VALUES (@p0, @p1, @p2, 0, '0', '0');",
                        new object[] { id, order, task["company"].ToString() }));
                }
                SQLite.ExecuteSqlTran(sqlList);
            }
            string code = task["company_code"].ToString();
            int onceCount = code == "zto" ? ZhongTong.onceCount : code == "jitu" ? JiTu.onceCount : code == "auto" ? BaiDu.onceCount : FengWang.onceCount;
            DataTable todo = SQLite.GetDataTable("SELECT order_number FROM " + table + " WHERE state = '0' ORDER BY id ASC;");
            long total = Convert.ToInt64(SQLite.GetSingle("SELECT count(*) FROM " + table + ";"));
            for (int i = 0; i < todo.Rows.Count; i += onceCount)
            {
                List<string> batch = new List<string>();
                for (int j = i; j < todo.Rows.Count && j < i + onceCount; j++)
                {
                    batch.Add(todo.Rows[j]["order_number"].ToString());
                }
                try
                {
                    queryBatch(code, batch, id.ToString(), task["phone_text"].ToString(), baiduToken);
                }
                catch (Exception ex)
                {
                    // 请求失败的一批保持未查询，任务继续排队
                    Console.WriteLine(ex);
                }
                long done = Convert.ToInt64(SQLite.GetSingle("SELECT count(*) FROM " + table + " WHERE state <> '0';"));
                SQLite.ExecuteSql("UPDATE task SET rate = @p0 WHERE id = @p1;", (total == 0 ? 100 : done * 100 / total) + "%", id);
            }
            if (SQLite.GetSingle("SELECT count(*) FROM " + table + " WHERE state = '0';").ToString() == "0")
            {
                SQLite.ExecuteSql("UPDATE task SET rate = '100%', complete_time = @p0 WHERE id = @p1;", now(), id);
                if (task["remark"].ToString() == "收藏物流更新")
                {
                    // 收藏物流更新完成：同单号的收藏记录换成新的物流信息
                    SQLite.ExecuteSql(@"UPDATE task_star SET company = t.company, query_time = t.query_time, send_time = t.send_time, new_time = t.new_time,
                        info_count = t.info_count, info = t.info, type = t.type, state = t.state, time_com = t.time_com, send_time_to_now = t.send_time_to_now,
                        new_time_to_now = t.new_time_to_now, now_province = t.now_province, now_city = t.now_city
                        FROM " + table + " AS t WHERE task_star.order_number = t.order_number;");
                }
            }
        }

        private static void queryBatch(string code, List<string> batch, string taskId, string phone, string baiduToken)
        {
            switch (code)
            {
                case "zto":
                    ZhongTong.onceSqlAdd(JObject.Parse(ZhongTong.onceQuery(batch)), taskId, batch);
                    break;
                case "jitu":
                    JiTu.onceSqlAdd(JObject.Parse(JiTu.onceQuery(batch)), taskId);
                    break;
                case "fengwang":
                    FengWang.onceSqlAdd(JObject.Parse(FengWang.onceQuery(batch, phone)), taskId);
                    break;
                case "auto":
                    BaiDu.onceSqlAdd(JObject.Parse(BaiDu.onceQuery(batch, baiduToken)), taskId);
                    break;
                default:
                    throw new NotSupportedException("未支持的快递：" + code);
            }
        }
    }
}
