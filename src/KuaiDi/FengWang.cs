/*
 * Queries a tracking API for a batch of waybill numbers and writes each number's route history
 * into the task's SQLite table. onceQuery puts every number, each paired with the same phone
 * suffix, into a JSON body. It signs that body with an MD5 digest over body, key and timestamp,
 * posts it through the configured proxy and returns the raw response text. onceSqlAdd takes that
 * response already parsed into a JObject, asks routeSql for one parameterized UPDATE per entry in
 * data, and hands the whole list to SQLite.ExecuteSqlTran in one call.
 */
using Newtonsoft.Json.Linq;
using SolvaRen.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace SolvaRen.KuaiDi
{
    class FengWang
    {
        /// <summary>
        /// Batch size of 5 exposed on the class; onceQuery itself never checks how many numbers it
        /// receives.
        /// </summary>
        public static int onceCount = 5;

        /// <summary>
        /// phoneStr is copied into every mailInfo entry, so one call can only query numbers that
        /// share the same phone suffix.
        /// </summary>
        public static string onceQuery(List<string> orderList,string phoneStr)
        {
            string appKey = "YOUR_APP_KEY";
            string apiURL = Tool.getConfig("FENGWANG_API_URL");

            string timestamp = Tool.GetTimeStamp(false);
            JObject jsonData = new JObject();
            JArray mailInfoList = new JArray();
            foreach (var item in orderList)
            {
                JObject mailInfo = new JObject();
                mailInfo["mailNo"] = item;
                mailInfo["phoneLastNumber"] = phoneStr;
                mailInfoList.Add(mailInfo);
            }
            jsonData["mailInfoList"] = mailInfoList;
            // The same serialized text is both signed and sent as the body, so the digest the
            // server recomputes matches byte for byte.
            string jsonStr = jsonData.ToString();
            // The digest input is body, then appKey, then timestamp, in that order. Its MD5 is
            // Base64-encoded, and the same timestamp goes out in a header so the server can
            // rebuild it.
            string sign = jsonStr + appKey + timestamp;
            MD5 mD5 = MD5.Create();
            byte[] hash = mD5.ComputeHash(Encoding.UTF8.GetBytes(sign));
            sign = Convert.ToBase64String(hash);



            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(apiURL);
            // PROXY_PORT must parse as an int, otherwise FormatException is thrown before any
            // request is made.
            WebProxy proxyObject = new WebProxy(Tool.getConfig("PROXY_HOST"), int.Parse(Tool.getConfig("PROXY_PORT")));
            httpWebRequest.Proxy = proxyObject;
            httpWebRequest.Method = "POST";
            httpWebRequest.ContentType = "application/json;charset=UTF-8";
            httpWebRequest.Headers.Add("appKey", appKey);
            httpWebRequest.Headers.Add("timestamp", timestamp);
            httpWebRequest.Headers.Add("sign", sign);
            httpWebRequest.Headers.Add("format", "json");//json xml
            httpWebRequest.Headers.Add("v", "1.0");

            byte[] dataBytes = Encoding.UTF8.GetBytes(jsonStr);
            // ContentLength is the UTF-8 byte count, not the character count, so multibyte
            // characters in the body are measured correctly.
            httpWebRequest.ContentLength = dataBytes.Length;
            Stream requestStream = httpWebRequest.GetRequestStream();
            requestStream.Write(dataBytes, 0, dataBytes.Length);

            requestStream.Close();

            // GetResponse throws WebException on error status codes, so only a successful response
            // reaches the return.
            HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream(), Encoding.UTF8);
            string res = streamReader.ReadToEnd();
            streamReader.Close();
            httpWebResponse.Close();

            return res;
        }

        /// <summary>
        /// 返回的 data 中每个 mailNo 一项，routes 为轨迹（time、text、province、city），最新在前
        /// </summary>
        public static void onceSqlAdd(JObject jsonData, string taskId)
        {
            var strs = new List<KeyValuePair<string, object[]>>();
            // Every item in data must carry mailNo and routes; a response without data throws
            // here.
            foreach (JObject jo in jsonData["data"])
            {
                // This API names the route text field "text", which routeSql reads through
                // textKey.
                strs.Add(routeSql(taskId, jo["mailNo"].ToString().Trim(), jo["routes"] as JArray, "text"));
            }
            SQLite.ExecuteSqlTran(strs);
        }

        /// <summary>
        /// 一个单号的更新语句：轨迹最新在前，textKey 为轨迹文字的字段名；类型判断与极兔相同
        /// </summary>
        public static KeyValuePair<string, object[]> routeSql(string taskId, string orderNumber, JArray routes, string textKey)
        {
            // long.Parse makes sure only a numeric taskId is concatenated into the table name;
            // anything else throws FormatException.
            string table = "task_item_" + long.Parse(taskId);
            string now = DateTime.Now.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
            // A null or empty route list marks the number as 无物流 with a count of 0, and all the
            // time and place columns are left untouched.
            if (routes == null || routes.Count < 1)
            {
                return new KeyValuePair<string, object[]>("UPDATE " + table + " SET info_count = 0, query_time = @p0, info = '无物流', state = '1', type = '无物流' WHERE order_number = @p1;",
                    new object[] { now, orderNumber });
            }
            string info = "";
            string type = "运输中";
            // Status is chosen from the newest route only, because routes[0] is the latest entry.
            string newText = routes[0][textKey].ToString();
            if (newText.IndexOf("签收") != -1 || newText.IndexOf("出库扫描") != -1)
            {
                type = "已签收";
            }
            else if (newText.IndexOf("代收") != -1)
            {
                type = "代收";
            }
            foreach (JObject j in routes)
            {
                info = info + j["time"].ToString() + " | " + j[textKey] + "\n\n";
            }
            // 退回 anywhere in the whole history overrides the status to 异常件, even when the newest
            // entry says 签收.
            if (info.IndexOf("退回") != -1)
            {
                type = "异常件";
            }
            // The oldest entry is last and the newest first. For entries 6.5 hours apart, (dt1 -
            // dt0).TotalHours gives 6.5, and "6.5" is passed to Tool.time2hour as time_com.
            DateTime dt0 = Convert.ToDateTime(routes[routes.Count - 1]["time"]);
            DateTime dt1 = Convert.ToDateTime(routes[0]["time"]);
            // Array positions map to @p0 to @p11 in order. A missing province or city is written
            // as an empty string rather than null.
            return new KeyValuePair<string, object[]>("UPDATE " + table + @" SET info_count = @p0, query_time = @p1, info = @p2, type = @p3, send_time = @p4,
                new_time = @p5, time_com = @p6, state = '1', now_province = @p7, now_city = @p8, send_time_to_now = @p9, new_time_to_now = @p10
                WHERE order_number = @p11;",
                new object[] { routes.Count, now, info, type, routes[routes.Count - 1]["time"].ToString(), routes[0]["time"].ToString(),
                    Tool.time2hour((dt1 - dt0).TotalHours.ToString()), (string)routes[0]["province"] ?? "", (string)routes[0]["city"] ?? "",
                    Tool.time2hour((DateTime.Now - dt0).TotalHours.ToString()), Tool.time2hour((DateTime.Now - dt1).TotalHours.ToString()), orderNumber });
        }

    }
}
