using Newtonsoft.Json.Linq;
using SolvaRen.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace SolvaRen.KuaiDi
{
    /// <summary>
    /// 智能识别：凭网页中取得的 tokenV2 查询，单号所属快递由接口识别
    /// </summary>
    class BaiDu
    {
        public static int onceCount = 10;

        public static string onceQuery(List<string> orderList, string token)
        {
            string apiURL = Tool.getConfig("BAIDU_API_URL") + "?tokenV2=" + Uri.EscapeDataString(token) + "&nu=" + Uri.EscapeDataString(string.Join(",", orderList));
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(apiURL);
            httpWebRequest.Method = "GET";
            using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
            using (StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream(), Encoding.UTF8))
            {
                return streamReader.ReadToEnd();
            }
        }

        /// <summary>
        /// data 中每个单号一项：nu、company（识别出的快递公司）、context 为轨迹（time、desc、province、city），最新在前
        /// </summary>
        public static void onceSqlAdd(JObject jsonData, string taskId)
        {
            var strs = new List<KeyValuePair<string, object[]>>();
            foreach (JObject jo in jsonData["data"])
            {
                string nu = jo["nu"].ToString().Trim();
                strs.Add(FengWang.routeSql(taskId, nu, jo["context"] as JArray, "desc"));
                strs.Add(new KeyValuePair<string, object[]>("UPDATE task_item_" + long.Parse(taskId) + " SET company = coalesce(nullif(@p0, ''), company) WHERE order_number = @p1;",
                    new object[] { (string)jo["company"], nu }));
            }
            SQLite.ExecuteSqlTran(strs);
        }
    }
}
