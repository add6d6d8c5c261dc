/*
 * Static helpers used across the program: timestamps, hashing and Base64, Excel export, and config
 * access through SQLite's config table. They also hold the logic that classifies tracked parcels.
 * Classification reads each courier's keyword lists from config, falling back to WULIU_KEYS. It
 * then rewrites the type column of every queried row of one task_item_ table in a single
 * transaction.
 */
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using SolvaRen.API;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SolvaRen.Util
{
    class Tool
    {
        // 物流类型关键词的默认值，与各快递解析时的固定词相同
        public static readonly string[,] WULIU_KEYS = { { "已签收", "签收\r\n出库扫描" }, { "代收", "代收" }, { "异常件", "退回" } };

        /// <summary>
        /// 时间戳：true 为秒，false 为毫秒
        /// </summary>
        public static string GetTimeStamp(bool bflag)
        {
            TimeSpan ts = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0);
            // Convert.ToInt64 rounds the double to the nearest integer instead of truncating, so
            // 1.6 seconds gives 2.
            return bflag ? Convert.ToInt64(ts.TotalSeconds).ToString() : Convert.ToInt64(ts.TotalMilliseconds).ToString();
        }

        /// <summary>
        /// 转为可放进 SQL '...' 字面量的文本
        /// </summary>
        public static string resetInfoStr(object str)
        {
            // Doubling each single quote is how a quote is written inside a SQL string literal;
            // null becomes an empty string.
            return str == null ? "" : str.ToString().Replace("'", "''");
        }

        /// <summary>
        /// 小时数取整，如 "49.5" 得 "49小时"
        /// </summary>
        public static string time2hour(string hours)
        {
            // double.Parse follows the current culture and throws on non-numeric text; Math.Floor
            // rounds down, so "-0.5" gives "-1小时".
            return (int)Math.Floor(double.Parse(hours)) + "小时";
        }

        /// <summary>
        /// 读取配置，不存在时为 null
        /// </summary>
        public static string getConfig(string key)
        {
            DataTable dt = SQLite.GetDataTable("SELECT value FROM config WHERE key = @p0;", key);
            // key is the table's primary key, so at most one row matches; a stored empty value
            // returns "" and not null.
            return dt.Rows.Count < 1 ? null : dt.Rows[0]["value"].ToString();
        }

        public static void saveConfig(string key, string value)
        {
            SQLite.ExecuteSql("INSERT OR REPLACE INTO config (key, value) VALUES (@p0, @p1);", key, value);
        }

        public static void openExplore(string url)
        {
            Process.Start(url);
        }

        public static string md5(string str)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(str));
                StringBuilder sb = new StringBuilder();
                foreach (byte b in hash)
                {
                    // "x2" writes each byte as two lowercase hex digits, giving a 32-character
                    // string for the 16-byte hash.
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        public static string EncodeBase64(string code, string str)
        {
            // code is an encoding name passed to Encoding.GetEncoding, which throws for an unknown
            // name.
            return Convert.ToBase64String(Encoding.GetEncoding(code).GetBytes(str));
        }

        public static string DecodeBase64(string code, string str)
        {
            return Encoding.GetEncoding(code).GetString(Convert.FromBase64String(str));
        }

        /// <summary>
        /// 导出 xlsx：首行为列名，其后每行一条数据
        /// </summary>
        public static void CreateExcel(DataTable dt, string path)
        {
            IWorkbook workbook = new XSSFWorkbook();
            ISheet sheet = workbook.CreateSheet("Sheet1");
            IRow header = sheet.CreateRow(0);
            for (int j = 0; j < dt.Columns.Count; j++)
            {
                header.CreateCell(j).SetCellValue(dt.Columns[j].ColumnName);
            }
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                IRow row = sheet.CreateRow(i + 1);
                for (int j = 0; j < dt.Columns.Count; j++)
                {
                    // Every cell is written as text, so numbers lose their numeric type in the
                    // sheet and DBNull becomes an empty cell.
                    row.CreateCell(j).SetCellValue(dt.Rows[i][j].ToString());
                }
            }
            using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                workbook.Write(fs);
            }
        }

        /// <summary>
        /// 错分件查找权限，以服务端返回的用户信息为准
        /// </summary>
        public static bool isUseCuoFen()
        {
            // A missing cuofen field gives null through ?., and only the exact string "1" grants
            // access.
            return APIUtil.userInfo != null && "1".Equals(APIUtil.userInfo["cuofen"]?.ToString());
        }

        /// <summary>
        /// 非空的各行，去掉首尾空白
        /// </summary>
        public static List<string> splitLines(string text)
        {
            List<string> list = new List<string>();
            // Removing \r before splitting on \n handles both CRLF and LF input; null text yields
            // an empty list.
            foreach (string line in (text ?? "").Replace("\r", "").Split('\n'))
            {
                if (!line.Trim().Equals("")) list.Add(line.Trim());
            }
            return list;
        }

        /// <summary>
        /// 某快递某类型关键词的配置名
        /// </summary>
        public static string wuliuKeyName(string company, int typeIndex)
        {
            // For company 中通 and index 0 this gives WULIU_KEY_已签收_中通; an index above 2 throws
            // IndexOutOfRangeException.
            return "WULIU_KEY_" + WULIU_KEYS[typeIndex, 0] + "_" + company;
        }

        /// <summary>
        /// 某快递某类型的关键词，每行一个，未设置时取默认值
        /// </summary>
        public static string getWuliuKey(string company, int typeIndex)
        {
            // The default applies only when no row exists; a saved empty string means that type
            // has no keywords.
            return getConfig(wuliuKeyName(company, typeIndex)) ?? WULIU_KEYS[typeIndex, 1];
        }

        /// <summary>
        /// 按物流类型关键词重新设置该任务已查询单号的类型：最新一条含签收词为已签收，含代收词为代收，
        /// 否则运输中；全部信息含异常词为异常件；没有信息为无物流
        /// </summary>
        public static void wuliuReSet(string company, string taskId)
        {
            List<string>[] keys = new List<string>[WULIU_KEYS.GetLength(0)];
            for (int k = 0; k < keys.Length; k++)
            {
                keys[k] = splitLines(getWuliuKey(company, k));
            }
            // taskId is parsed as a number before it is joined into the table name, so non-numeric
            // text throws FormatException; only rows with state '1' are reclassified.
            DataTable dt = SQLite.GetDataTable("SELECT id, info, info_count FROM task_item_" + long.Parse(taskId) + " WHERE state = '1';");
            List<KeyValuePair<string, object[]>> sqlList = new List<KeyValuePair<string, object[]>>();
            foreach (DataRow row in dt.Rows)
            {
                string info = row["info"].ToString();
                string type = "运输中";
                // An info_count of "0" or blank info takes precedence over every keyword.
                if (row["info_count"].ToString() == "0" || info.Trim().Equals(""))
                {
                    type = "无物流";
                }
                else
                {
                    // The first line is the newest event, so the signed and collection checks look
                    // only at it, and signed wins when both match. The exception check scans the
                    // whole history and overrides either; for example, a newest line containing 退回
                    // becomes 异常件.
                    string newest = info.Split('\n')[0];
                    if (keys[0].Exists(key => newest.Contains(key))) type = "已签收";
                    else if (keys[1].Exists(key => newest.Contains(key))) type = "代收";
                    if (keys[2].Exists(key => info.Contains(key))) type = "异常件";
                }
                // Updates are collected and applied in one transaction, so a failure leaves every
                // row with its previous type.
                sqlList.Add(new KeyValuePair<string, object[]>("UPDATE task_item_" + long.Parse(taskId) + " SET type = @p0 WHERE id = @p1;", new object[] { type, row["id"] }));
            }
            SQLite.ExecuteSqlTran(sqlList);
        }
    }
}
