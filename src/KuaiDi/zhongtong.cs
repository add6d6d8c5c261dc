/*
 * Queries a courier tracking API for a batch of bill numbers and stores the results in a per-task
 * SQLite table. onceQuery joins the numbers into a quoted list, signs it with a base64 MD5 digest
 * of the list plus the partner id, posts it as a form through a configured proxy, and returns the
 * raw response text. onceSqlAdd takes that response after parsing and matches each requested
 * number to its data entry. It then classifies the entry from its traces and passes one UPDATE per
 * number to SQLite.ExecuteSqlTran in a single call.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using SolvaRen.Util;

namespace SolvaRen.KuaiDi
{
    class ZhongTong
    {
        public static int onceCount = 10;
        public static string onceQuery(List<String> orderList)
        {
            string partner_id = "YOUR_PARTNER_ID";            // 这里替换为贵司的partner_id
            string key = "YOUR_COMPANY_KEY";    // 这里替换为贵司的key
            string apiUrl = Tool.getConfig("ZTO_API_URL");
            string billCodes = "";
            // Quotes each number and places commas only between items, so ["A1","B2"] becomes
            // 'A1','B2'. An empty list gives an empty string and a data value of [].
            for (int i = 0; i < orderList.Count; i++)
            {
                String order = orderList[i];
                billCodes = billCodes + "'" + order + "'";
                if (!(i == (orderList.Count() - 1)))
                {
                    billCodes += ",";
                }
            }
            // The digest input is the bracketed list followed directly by partner_id with no
            // separator. It must match the data field sent below byte for byte.
            string dataString = "[" + billCodes + "]" + partner_id;
            var md5 = MD5.Create();
            var data = md5.ComputeHash(Encoding.UTF8.GetBytes(dataString));
            var dataDigest = Convert.ToBase64String(data);

            // The digest is URL-encoded because base64 output can contain +, / and =, which would
            // otherwise be altered in a form body.
            string param = "data=" + WebUtility.UrlEncode("[" + billCodes + "]") + "&data_digest=" + WebUtility.UrlEncode(dataDigest) + "&msg_type=NEW_TRACES" + "&company_id=" + WebUtility.UrlEncode(key);
            byte[] postBytes = Encoding.UTF8.GetBytes(param);

            HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create(apiUrl);
            // int.Parse throws if PROXY_PORT is missing or not numeric. Nothing in this method
            // catches exceptions, so network and parse errors reach the caller.
            WebProxy proxy = new WebProxy(Tool.getConfig("PROXY_HOST"), int.Parse(Tool.getConfig("PROXY_PORT")));
            httpRequest.Proxy = proxy;
            httpRequest.ContentType = "application/x-www-form-urlencoded;charset=UTF-8";
            httpRequest.Method = "POST";
            httpRequest.ContentLength = postBytes.Length;
            var reqStream = httpRequest.GetRequestStream();
            reqStream.Write(postBytes, 0, postBytes.Length);
            reqStream.Close();
            HttpWebResponse webResponse = (HttpWebResponse)httpRequest.GetResponse();
            var readStream = new System.IO.StreamReader(webResponse.GetResponseStream(), Encoding.UTF8);
            var result = readStream.ReadToEnd();
            readStream.Close();
            webResponse.Close();
            return result;
        }


        public static void onceSqlAdd(JObject jsonData, string taskId, List<string> orderListNumber)
        {
            List<string> sqlList = new List<string>();
            // One timestamp is shared by every row written in this batch.
            var time = DateTime.Now.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
            foreach (string item in orderListNumber)
            {
                JObject obj = null;
                JArray traces = null;
                Boolean found = false;
                // Doubling single quotes keeps the number inside the quoted literal of the
                // fallback statements. The detailed statement uses Tool.resetInfoStr(item)
                // instead.
                string safeItem = (item ?? "").Replace("'", "''");
                // Scans entries from last to first and stops at the first whose trimmed billCode
                // equals item exactly. If a number appears twice, the later entry is used. The
                // item itself is not trimmed.
                for (int i = jsonData["data"].ToArray().Count() - 1; i > -1; i--)
                {
                    obj = jsonData["data"][i] as JObject;
                    traces = obj["traces"] as JArray;
                    if (obj["billCode"].ToString().Trim().Equals(item))
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    // A number missing from the response and one with an empty trace list both
                    // record zero traces, the no-logistics text in info and type, and state 1.
                    sqlList.Add("UPDATE 'task_item_" + taskId + "' SET info_count = 0, query_time = '" + time + "', info='无物流', state='1', type='无物流' WHERE order_number = '" + safeItem + "';");
                }
                else if (traces.Count < 1)
                {
                    sqlList.Add("UPDATE 'task_item_" + taskId + "' SET info_count = 0, query_time = '" + time + "', info='无物流', state='1', type='无物流' WHERE order_number = '" + safeItem + "';");
                }
                else
                {
                    // Sorts traces by scan time ascending, so index 0 is the first scan and the
                    // last index is the latest. An unparseable scanDate throws here and aborts the
                    // whole batch before anything is written.
                    var sorted = traces.OrderBy(t => DateTime.Parse(t["scanDate"].ToString())).ToList();
                    traces = new JArray(sorted);
                    string info = "";
                    string type = "";
                    // Status comes from the latest trace only. A desc containing 签收 (signed for)
                    // takes priority, then a scanType containing 代收, and otherwise the item is
                    // marked in transit.
                    if (traces[traces.Count - 1]["desc"].ToString().IndexOf("签收") != -1)
                    {
                        type = "已签收";
                    }
                    else if (traces[traces.Count - 1]["scanType"].ToString().IndexOf("代收") != -1)
                    {
                        type = "代收";
                    }
                    else type = "运输中";
                    // Builds the info text newest first. Each trace adds "scanDate | desc"
                    // followed by a blank line.
                    for (int i = traces.Count - 1; i > -1; i--)
                    {
                        JObject trace = traces[i] as JObject;
                        info = info + trace["scanDate"].ToString() + " | " + trace["desc"]?.ToString() + "\n\n";
                    }
                    // Runs after the status is chosen, so any trace mentioning 退回 (returned)
                    // overrides even a signed status with 异常件.
                    if (info.IndexOf("退回") != -1)
                    {
                        type = "异常件";
                    }
                    // Derived durations are in hours. For example, a first scan 30 hours before
                    // the latest one passes the string "30" to Tool.time2hour for time_com.
                    DateTime sendTime = Convert.ToDateTime(traces[0]["scanDate"]);
                    DateTime newTime = Convert.ToDateTime(traces[traces.Count - 1]["scanDate"]);
                    var comTime = Tool.time2hour((newTime - sendTime).TotalHours.ToString());
                    var sendTimeToNow = Tool.time2hour((DateTime.Now - sendTime).TotalHours.ToString());
                    var newTimeToNow = Tool.time2hour((DateTime.Now - newTime).TotalHours.ToString());
                    // info_count is the trace count. Province and city come from the latest trace,
                    // and every text value goes through Tool.resetInfoStr. taskId is placed
                    // directly into the table name.
                    sqlList.Add(string.Format(@"UPDATE 'task_item_{0}' SET info_count = {1}, query_time = '{2}',
                            info='{3}',
                            type='{4}',
                            send_time='{5}',
                            new_time='{6}',
                            time_com='{7}',
                            state='1',
                            now_province = '{8}',
                            now_city= '{9}',
                            send_time_to_now='{10}',
                            new_time_to_now='{11}'
                            WHERE order_number = '{12}';",
                            taskId,
                            traces.Count,
                            time,
                            Tool.resetInfoStr(info),
                            Tool.resetInfoStr(type),
                            Tool.resetInfoStr(traces[0]["scanDate"]),
                            Tool.resetInfoStr(traces[traces.Count - 1]["scanDate"]),
                            Tool.resetInfoStr(comTime),
                            Tool.resetInfoStr(traces[traces.Count - 1]["scanProv"]),
                            Tool.resetInfoStr(traces[traces.Count - 1]["scanCity"]),
                            Tool.resetInfoStr(sendTimeToNow),
                            Tool.resetInfoStr(newTimeToNow),
                            Tool.resetInfoStr(item)));
                }
            }
            // Statements are only collected during the loop and are handed over together in one
            // call at the end.
            SQLite.ExecuteSqlTran(sqlList);
        }
    }
}
