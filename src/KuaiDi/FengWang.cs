using Newtonsoft.Json.Linq;
using SolvaRen.API;
using SolvaRen.Util;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Net;
using System.Runtime.ConstrainedExecution;
using System.Security.Cryptography;
using System.Text;
using System.Windows;

namespace SolvaRen.KuaiDi
{
    class FengWang
    {
        public static int onceCount = 5;

        public static string onceQuery(List<string> orderList,string phoneStr)
        {
            string appKey = "YOUR_APP_KEY";
            string apiURL = "https://fns-edi.sit.sf-express.com:8020/v1/trace/query";

            string timestamp = Tool.GetTimeStamp(false);
            JObject jsonData = new JObject();
            JArray jak = new JArray();
            foreach (var item in orderList)
            {
                JObject joo = new JObject();
                joo["mailNo"] = item;
                joo["phoneLastNumber"] = phoneStr;
                jak.Add(joo);
            }
            jsonData["mailInfoList"] = jak;
            string jsonStr = jsonData.ToString();
            string str = jsonStr + appKey + timestamp;
            MD5 mD5 = MD5.Create();
            byte[] array = mD5.ComputeHash(Encoding.UTF8.GetBytes(str));
            str = Convert.ToBase64String(array);



            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(apiURL);
            WebProxy proxyObject = new WebProxy("203.0.113.10", 12808);
            httpWebRequest.Proxy = proxyObject;
            httpWebRequest.Method = "POST";
            httpWebRequest.ContentType = "application/json;charset=UTF-8";
            httpWebRequest.Headers.Add("appKey", appKey);
            httpWebRequest.Headers.Add("timestamp", timestamp);
            httpWebRequest.Headers.Add("sign", str);
            httpWebRequest.Headers.Add("format", "json");//json xml
            httpWebRequest.Headers.Add("v", "1.0");

            byte[] dataBytes = Encoding.UTF8.GetBytes(jsonStr);
            httpWebRequest.ContentLength = dataBytes.Length;
            Stream requestStream = httpWebRequest.GetRequestStream();
            requestStream.Write(dataBytes, 0, dataBytes.Length);

            requestStream.Close();

            HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream(), Encoding.UTF8);
            string res = streamReader.ReadToEnd();

            return res;
        }

        public static void onceSqlAdd(JObject jsonData, string taskId)
        {

        }

    }
}
