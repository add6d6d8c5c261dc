/*
 * Queries a second tracking API for a batch of bill codes and writes each code's scan history into
 * the task's SQLite table. onceQuery sends the codes as one comma-joined JSON value in a form
 * field and signs it with an MD5 digest over JSON plus appToken. Unlike FengWang, it sends no
 * proxy, and the timestamp header is not part of the digest. onceSqlAdd takes the parsed response
 * and builds one literal UPDATE per entry in data, with every text value passed through
 * Tool.resetInfoStr. It then runs the whole list through SQLite.ExecuteSqlTran.
 */
using Newtonsoft.Json.Linq;
using SolvaRen.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace SolvaRen.KuaiDi
{
    class JiTu
    {
        /// <summary>
        /// Batch size of 30 exposed on the class; onceQuery does not check the list length.
        /// </summary>
        public static int onceCount = 30;

        public static string onceQuery(List<string> orderList)
        {
            string apiAccount = "YOUR_API_ACCOUNT";
            string appToken = "YOUR_APP_TOKEN";
            string apiURL = Tool.getConfig("JITU_API_URL");
            // Hand-built JSON with a single comma-joined value. ["A1","B2"] becomes
            // {"billCodes":"A1,B2"}, and an empty list gives {"billCodes":""}.
            string sendStr = "{\"billCodes\":\"";
            for (int index = 0; index < orderList.Count; index++)
            {
                var item = orderList[index];
                sendStr += item;
                if (index != orderList.Count - 1)
                {
                    sendStr += ",";
                }
            }
            sendStr += "\"}";
            // The digest covers only the JSON text, not the bizContent= prefix that goes into the
            // body.
            string formStr = "bizContent=" + sendStr;
            // digest = Base64(MD5(JSON + appToken)). Changing field order or spacing in sendStr
            // changes the digest.
            string digestStr = sendStr + appToken;
            MD5 mD5 = MD5.Create();
            byte[] hash = mD5.ComputeHash(Encoding.UTF8.GetBytes(digestStr));
            digestStr = Convert.ToBase64String(hash);

            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(apiURL);
            httpWebRequest.Method = "POST";
            httpWebRequest.ContentType = "application/x-www-form-urlencoded;charset=UTF-8";
            httpWebRequest.Headers.Add("apiAccount", apiAccount);
            // The timestamp is generated fresh here and sent only as a header; it plays no part in
            // the digest.
            httpWebRequest.Headers.Add("timestamp", Tool.GetTimeStamp(false));
            httpWebRequest.Headers.Add("digest", digestStr);

            byte[] dataBytes = Encoding.UTF8.GetBytes(formStr);
            httpWebRequest.ContentLength = dataBytes.Length;
            Stream requestStream = httpWebRequest.GetRequestStream();
            requestStream.Write(dataBytes, 0, dataBytes.Length);

            requestStream.Close();

            // GetResponse throws WebException on error status codes, so failures never reach the
            // return.
            HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream(), Encoding.UTF8);
            string res = streamReader.ReadToEnd();
            streamReader.Close();
            httpWebResponse.Close();

            return res;
        }

        /// <summary>
        /// Expects data to be an array of entries, each with billCode and details, with details
        /// newest first.
        /// </summary>
        public static void onceSqlAdd(JObject jsonData, string taskId)
        {
            List<string> strs = new List<string>();

            // ToArray takes a snapshot of the data entries before looping.
            foreach (JObject jo in jsonData["data"].ToArray())
            {
                // details must be an array on every entry. An empty one leads to the 无物流 update
                // with info_count 0.
                var details = jo["details"] as JArray;

                //判断有没有轨迹记录
                if (details.Count < 1)
                {
                    //没有轨迹记录
                    strs.Add("UPDATE 'task_item_" + taskId + "' SET info_count = 0, query_time = '" + DateTime.Now.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") + "', info='无物流', state='1', type='无物流' WHERE order_number = '" + Tool.resetInfoStr(jo["billCode"].ToString().Trim()) + "';");
                }
                else
                {
                    //存在轨迹记录
                    string info = "";
                    string type = "";
                    // Only the newest scan's scanType decides the status: 签收 or 出库扫描 gives 已签收, 代收
                    // gives 代收, and anything else is 运输中.
                    if (details[0]["scanType"].ToString().IndexOf("签收") != -1 || details[0]["scanType"].ToString().IndexOf("出库扫描") != -1)
                    {
                        type = "已签收";
                    }
                    else if (details[0]["scanType"].ToString().IndexOf("代收") != -1)
                    {
                        type = "代收";
                    }
                    else
                    {
                        type = "运输中";
                    }
                    foreach (JObject j in details)
                    {
                        // Each scan becomes "scanTime | desc" plus a blank line, keeping the
                        // newest-first order of details.
                        info = info + j["scanTime"].ToString() + " | " + j["desc"] + "\n\n";
                    }
                    // 退回 in any scan's text overrides the earlier status with 异常件.
                    if (info.IndexOf("退回") != -1)
                    {
                        type = "异常件";
                    }
                    DateTime dt0 = Convert.ToDateTime(details[details.Count - 1]["scanTime"]);
                    DateTime dt1 = Convert.ToDateTime(details[0]["scanTime"]);
                    // com is the hours from oldest to newest scan, sendTOW is the hours from
                    // oldest scan to now, and newTOW is the hours from newest scan to now. Each is
                    // formatted by Tool.time2hour.
                    string com = Tool.time2hour((dt1 - dt0).TotalHours.ToString());
                    string sendTOW = Tool.time2hour((DateTime.Now - dt0).TotalHours.ToString());
                    string newTOW = Tool.time2hour((DateTime.Now - dt1).TotalHours.ToString());
                    // Values are spliced in by position {0} to {12}. taskId and details.Count go
                    // in as they are, while every other value passes through Tool.resetInfoStr
                    // before being quoted.
                    strs.Add(string.Format(@"UPDATE 'task_item_{0}' SET info_count = {1}, query_time = '{2}',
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
                        taskId, details.Count, DateTime.Now.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"), Tool.resetInfoStr(info),
                                Tool.resetInfoStr(type), Tool.resetInfoStr(details[details.Count - 1]["scanTime"]), Tool.resetInfoStr(details[0]["scanTime"]), Tool.resetInfoStr(com)
                                , Tool.resetInfoStr(details[0]["scanNetworkProvince"]), Tool.resetInfoStr(details[0]["scanNetworkCity"]), Tool.resetInfoStr(sendTOW), Tool.resetInfoStr(newTOW),
                                Tool.resetInfoStr(jo["billCode"].ToString().Trim())));
                }
            }
            //对数据进行插入
            SQLite.ExecuteSqlTran(strs);
        }

    }
}
