// Stand-in: the couriers' open tracking APIs, the welcome call, and the page holding the express
// token (tokenV2, new at each start) with the express API that recognises the courier. Each courier answers for the
// bill codes it is asked, in its own reply shape, from one trace store that a test fills (Add) or
// a JSON file loads (Load): { "BILL": { "company": "...", "phone": "...", "traces": [ { "time",
// "text", "province", "city", "scanType" }, ... newest first ] } }.
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace SolvaRen.Stubs
{
    public class CourierStub
    {
        private readonly Dictionary<string, JObject> parcels = new Dictionary<string, JObject>();
        public readonly string BaiduToken = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
        // the partner id that the program signs its 中通 requests with
        public string ZtoPartnerId = "YOUR_PARTNER_ID";

        public void Load(string json)
        {
            foreach (var item in JObject.Parse(json))
            {
                lock (parcels) parcels[item.Key] = (JObject)item.Value;
            }
        }

        /// <summary>Stores a parcel; traces are (time, text, province, city, scanType), newest first.</summary>
        public void Add(string bill, string company, string phone, params string[][] traces)
        {
            var arr = new JArray(traces.Select(t => new JObject { ["time"] = t[0], ["text"] = t[1], ["province"] = t[2], ["city"] = t[3], ["scanType"] = t.Length > 4 ? t[4] : t[1] }));
            lock (parcels) parcels[bill] = new JObject { ["company"] = company, ["phone"] = phone, ["traces"] = arr };
        }

        private JArray Traces(string bill)
        {
            lock (parcels) return parcels.ContainsKey(bill) ? (JArray)parcels[bill]["traces"] : new JArray();
        }

        public string Handle(string path, string body, NameValueCollection query)
        {
            switch (path)
            {
                case "/zto":
                    // form: data=['A','B']&data_digest=Base64(MD5(data + partner id)); traces oldest first
                    var form = HttpUtility.ParseQueryString(body);
                    if (form["data_digest"] != Convert.ToBase64String(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(form["data"] + ZtoPartnerId))))
                        return new JObject { ["status"] = false, ["message"] = "data_digest 校验失败" }.ToString();
                    var zto = new JArray();
                    foreach (string bill in JArray.Parse(form["data"]).Select(b => (string)b))
                    {
                        zto.Add(new JObject { ["billCode"] = bill, ["traces"] = new JArray(Traces(bill).Reverse().Select(t => new JObject {
                            ["scanDate"] = t["time"], ["desc"] = t["text"], ["scanType"] = t["scanType"], ["scanProv"] = t["province"], ["scanCity"] = t["city"] })) });
                    }
                    return new JObject { ["status"] = true, ["message"] = "", ["data"] = zto }.ToString();
                case "/jitu":
                    // body: bizContent={"billCodes":"A,B"}; details newest first
                    var biz = JObject.Parse(body.Substring(body.IndexOf('=') + 1));
                    var jitu = new JArray();
                    foreach (string bill in ((string)biz["billCodes"]).Split(','))
                    {
                        jitu.Add(new JObject { ["billCode"] = bill, ["details"] = new JArray(Traces(bill).Select(t => new JObject {
                            ["scanTime"] = t["time"], ["desc"] = t["text"], ["scanType"] = t["scanType"], ["scanNetworkProvince"] = t["province"], ["scanNetworkCity"] = t["city"] })) });
                    }
                    return new JObject { ["code"] = 1, ["msg"] = "success", ["data"] = jitu }.ToString();
                case "/fengwang":
                    // body: {"mailInfoList":[{"mailNo","phoneLastNumber"}]}; routes newest first, only for the receiver's phone digits
                    var fengwang = new JArray();
                    foreach (JObject mail in JObject.Parse(body)["mailInfoList"])
                    {
                        string bill = (string)mail["mailNo"];
                        string phone;
                        lock (parcels) phone = parcels.ContainsKey(bill) ? (string)parcels[bill]["phone"] ?? "" : "";
                        string last = (string)mail["phoneLastNumber"] ?? "";
                        bool phoneFits = last.Length >= 4 && phone.EndsWith(last);
                        fengwang.Add(new JObject { ["mailNo"] = bill, ["routes"] = phoneFits ? new JArray(Traces(bill).Select(t => new JObject {
                            ["time"] = t["time"], ["text"] = t["text"], ["province"] = t["province"], ["city"] = t["city"] })) : new JArray() });
                    }
                    return new JObject { ["success"] = true, ["data"] = fengwang }.ToString();
                case "/baidu/token":
                    return "<html><body><a href=\"/baidu/express?tokenV2=" + BaiduToken + "\">快递查询</a></body></html>";
                case "/baidu/express":
                    // ?tokenV2=...&nu=A,B; context newest first, with the courier's name
                    if (query["tokenV2"] != BaiduToken) return new JObject { ["status"] = "-1", ["msg"] = "tokenV2 无效" }.ToString();
                    var express = new JArray();
                    foreach (string bill in (query["nu"] ?? "").Split(','))
                    {
                        string company;
                        lock (parcels) company = parcels.ContainsKey(bill) ? (string)parcels[bill]["company"] : "";
                        express.Add(new JObject { ["nu"] = bill, ["company"] = company, ["context"] = new JArray(Traces(bill).Select(t => new JObject {
                            ["time"] = t["time"], ["desc"] = t["text"], ["province"] = t["province"], ["city"] = t["city"] })) });
                    }
                    return new JObject { ["status"] = "0", ["msg"] = "", ["data"] = express }.ToString();
                case "/mini/welcome/":
                    return new JObject { ["success"] = query["appid"] != null && query["outerid"] != null }.ToString();
            }
            return new JObject { ["success"] = false, ["message"] = "not found: " + path }.ToString();
        }
    }
}
