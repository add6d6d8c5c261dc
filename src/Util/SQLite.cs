/*
 * Wraps one SQLite file behind static helpers that each open a fresh connection, run one statement
 * or a batch, and dispose the connection. Every call goes through open(), which creates the tables
 * the first time a given dbPath is seen. It also seeds rule_config and config then, without
 * overwriting rows that already exist. Arguments bind by position through command(), so the n-th
 * argument fills @pn. ExecuteSqlTran groups statements so that they commit together.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;

namespace SolvaRen.Util
{
    /// <summary>
    /// 本地数据库：程序目录下的一个 SQLite 文件，首次使用时建表
    /// 参数按顺序绑定为 @p0、@p1 ...
    /// </summary>
    class SQLite
    {
        /// <summary>
        /// Public and mutable: pointing it at another file makes the next open() set up that file,
        /// because readyPath no longer matches.
        /// </summary>
        public static string dbPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SolvaRen.db");
        /// <summary>
        /// Path of the last file whose schema and defaults were set up; null until the first open.
        /// </summary>
        private static string readyPath = null;
        /// <summary>
        /// Serialises the setup so that two threads opening at once do not both run it for the same
        /// path.
        /// </summary>
        private static readonly object initLock = new object();

        // 默认规则，与 Rule.selectedChange 的回退内容相同
        private const string DEFAULT_RULE = "{\"delay_stop_time\":48,\"delay_zhongzhuan_1model\":\"\",\"delay_zhongzhuan_2model\":\"\",\"delay_zhongzhuan_time\":24,"
            + "\"delay_paisong_1model\":\"\",\"delay_paisong_2model\":\"\",\"delay_paisong_time\":24,\"cuofen_model\":\"\",\"cuofen_count\":2}";

        /// <summary>
        /// Every statement uses IF NOT EXISTS, so running the setup again on an existing file
        /// leaves its tables and data intact.
        /// </summary>
        private static readonly string[] SCHEMA = {
            @"CREATE TABLE IF NOT EXISTS task (id INTEGER PRIMARY KEY AUTOINCREMENT, create_time TEXT, company_code TEXT, company TEXT,
                count INTEGER, rate TEXT, pay_info TEXT, remark TEXT, mark TEXT, order_text TEXT, complete_time TEXT, phone_text TEXT, user_phone TEXT);",
            @"CREATE TABLE IF NOT EXISTS task_star (id INTEGER PRIMARY KEY AUTOINCREMENT, task_id INTEGER, order_number TEXT, company TEXT,
                query_time TEXT, send_time TEXT, new_time TEXT, info_count INTEGER, info TEXT, type TEXT, state TEXT, time_com TEXT,
                send_time_to_now TEXT, new_time_to_now TEXT, now_province TEXT, now_city TEXT, delay_info TEXT, cuofen_info TEXT, remark TEXT,
                zhongliang char(20), qianshou_time char(20), qianshou_info TEXT);",
            "CREATE TABLE IF NOT EXISTS rule_config (id INTEGER PRIMARY KEY, content TEXT);",
            "CREATE TABLE IF NOT EXISTS config (key TEXT PRIMARY KEY, value TEXT);",
        };

        // 配置默认值；地址类配置保持原有地址，测试或本地运行时改为 127.0.0.1
        private static readonly string[,] DEFAULT_CONFIG = {
            { "REMENBER_PSW", "0" }, { "REMENBER_VALUE", "" }, { "REMENBER_USERNAME", "" }, { "RULE_INDEX", "0" },
            { "WULIU_TYPE", "0" }, { "WULIU_ORDER", "0" }, { "MORE_KEY", "" }, { "EXCEL_OUT_PATH", "" },
            { "SERVICE_URL", "https://service.example/api" },
            { "WELCOME_URL", "http://yun.zhuzhufanli.com/mini/welcome/" },
            { "ZTO_API_URL", "http://japi.zto.cn/traceInterfaceNewTraces" },
            { "JITU_API_URL", "https://openapi.jtexpress.com.cn/webopenplatformapi/api/logistics/trace" },
            { "FENGWANG_API_URL", "https://fns-edi.sit.sf-express.com:8020/v1/trace/query" },
            { "PROXY_HOST", "203.0.113.10" }, { "PROXY_PORT", "12808" },
            { "BAIDU_TOKEN_URL", "https://www.baidu.com/s?wd=%E5%BF%AB%E9%80%92%E6%9F%A5%E8%AF%A2" },
            { "BAIDU_API_URL", "https://express.baidu.com/express/api/express" },
        };

        /// <summary>
        /// 打开连接；该文件首次打开时建表并写入默认配置
        /// </summary>
        private static SQLiteConnection open()
        {
            SQLiteConnection conn = new SQLiteConnection("Data Source=" + dbPath);
            conn.Open();
            lock (initLock)
            {
                // Compared by string value, so a path written differently but naming the same file
                // is set up again; this is harmless because every setup statement can be repeated
                // without effect.
                if (readyPath != dbPath)
                {
                    foreach (string sql in SCHEMA)
                    {
                        run(conn, sql);
                    }
                    // Seeds rule_config ids 0, 1 and 2 with the default rule; INSERT OR IGNORE
                    // keeps any rule already saved under those ids.
                    for (int i = 0; i < 3; i++)
                    {
                        run(conn, "INSERT OR IGNORE INTO rule_config (id, content) VALUES (@p0, @p1);", i, DEFAULT_RULE);
                    }
                    // GetLength(0) is the number of key/value pairs; keys that already exist keep
                    // their stored values.
                    for (int i = 0; i < DEFAULT_CONFIG.GetLength(0); i++)
                    {
                        run(conn, "INSERT OR IGNORE INTO config (key, value) VALUES (@p0, @p1);", DEFAULT_CONFIG[i, 0], DEFAULT_CONFIG[i, 1]);
                    }
                    // Set only after every setup statement has succeeded, so a failure leaves the
                    // path unmarked and the next open runs the setup again.
                    readyPath = dbPath;
                }
            }
            return conn;
        }

        private static SQLiteCommand command(SQLiteConnection conn, string sql, object[] args)
        {
            SQLiteCommand cmd = new SQLiteCommand(sql, conn);
            for (int i = 0; i < args.Length; i++)
            {
                // Names come from the argument's position, so the SQL must use @p0, @p1 and so on
                // in the same order; a null argument becomes SQL NULL.
                cmd.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
            }
            return cmd;
        }

        private static int run(SQLiteConnection conn, string sql, params object[] args)
        {
            using (SQLiteCommand cmd = command(conn, sql, args))
            {
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 返回首行首列，无结果时为 null
        /// </summary>
        public static object GetSingle(string sql, params object[] args)
        {
            using (SQLiteConnection conn = open())
            using (SQLiteCommand cmd = command(conn, sql, args))
            {
                object obj = cmd.ExecuteScalar();
                // Both no rows (null) and a NULL first column (DBNull) come back as null, so
                // callers only test one case.
                return (obj == null || obj == DBNull.Value) ? null : obj;
            }
        }

        public static DataTable GetDataTable(string sql, params object[] args)
        {
            using (SQLiteConnection conn = open())
            using (SQLiteCommand cmd = command(conn, sql, args))
            using (SQLiteDataAdapter adapter = new SQLiteDataAdapter(cmd))
            {
                DataTable dt = new DataTable();
                // Fill loads every result row into memory; an empty result gives a table with its
                // columns and zero rows.
                adapter.Fill(dt);
                return dt;
            }
        }

        public static int ExecuteSql(string sql, params object[] args)
        {
            using (SQLiteConnection conn = open())
            {
                return run(conn, sql, args);
            }
        }

        /// <summary>
        /// 在一个事务中依次执行，任一条失败则全部回滚
        /// </summary>
        public static void ExecuteSqlTran(List<string> sqlList)
        {
            // Plain strings are wrapped with empty argument arrays, so they must not contain @p
            // placeholders.
            List<KeyValuePair<string, object[]>> list = new List<KeyValuePair<string, object[]>>();
            foreach (string sql in sqlList)
            {
                list.Add(new KeyValuePair<string, object[]>(sql, new object[0]));
            }
            ExecuteSqlTran(list);
        }

        public static void ExecuteSqlTran(List<KeyValuePair<string, object[]>> sqlList)
        {
            using (SQLiteConnection conn = open())
            using (SQLiteTransaction tran = conn.BeginTransaction())
            {
                foreach (var item in sqlList)
                {
                    // If any statement throws, Commit is skipped, and disposing the uncommitted
                    // transaction undoes the earlier statements of the batch.
                    run(conn, item.Key, item.Value);
                }
                tran.Commit();
            }
        }
    }
}
