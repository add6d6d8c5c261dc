/*
 * Wraps a remote JSON service. Every public method builds an optional JObject body, appends an
 * endpoint path (and sometimes path segments) to comUrl, and posts through JsonUrl with the shared
 * container from getCookie, so a session cookie set by login is resent on later calls. JsonUrl
 * never throws to callers: any failure comes back as an object with success false, a message and
 * code 500, so callers check success before reading data. getUserInfo also copies its result into
 * Common state and clears the session on failure.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Net;
using System.Text;
using System.Windows;
using SolvaRen.Util;

namespace SolvaRen.API
{
    class APIUtil
    {
        /// <summary>
        /// Shared session cookie store. It stays null until getCookie first runs, and getUserInfo
        /// resets it to null on failure so the next request starts with an empty container.
        /// </summary>
        public static CookieContainer cookie = null;
        public static string comUrl = "https://service.example/api";
        public static JObject userInfo = null;

        /// <summary>
        /// Sent in the getUserInfo body; nothing in this class assigns it.
        /// </summary>
        public static string token;

        public static JObject pushSearchOrderLog(int num, string company, string content)
        {
            JObject data = new JObject();
            data.Add("order_num", num);
            data.Add("company", company);
            data.Add("note", content);
            return JsonUrl(comUrl + "/pushSearchOrderLog", "POST", data, getCookie());
        }
        public static JObject register(string code, string phone, string password)
        {
            JObject data = new JObject();
            data.Add("password", password);
            data.Add("code", code);
            return JsonUrl(comUrl + "/register", "POST", data, getCookie());
        }

        public static JObject forget(string code, string phone, string password)
        {
            JObject data = new JObject();
            data.Add("password", password);
            data.Add("code", code);
            return JsonUrl(comUrl + "/forget", "POST", data, getCookie());
        }

        public static JObject registerPhoneCode(string phone)
        {
            JObject data = new JObject();
            data.Add("phone", phone);
            return JsonUrl(comUrl + "/sendPhoneCodeRegister", "POST", data, getCookie());
        }

        public static JObject forgetPhoneCode(string phone)
        {
            JObject data = new JObject();
            data.Add("phone", phone);
            return JsonUrl(comUrl + "/sendPhoneCodeForget", "POST", data, getCookie());
        }

        public static void loginOut()
        {
            JsonUrl(comUrl + "/loginOut", "POST", null, getCookie());
        }

        /// <summary>
        /// notLogin stays true on success and is set false on failure, so the cleanup branch below
        /// runs only when the server reports success false, including the synthetic failure from
        /// JsonUrl.
        /// </summary>
        public static bool getUserInfo()
        {
            JObject data = new JObject();
            data.Add("token", token);
            var obj = JsonUrl(comUrl + "/getUserInfo", "POST", data, getCookie());
            bool notLogin = true;
            if (!(bool)obj["success"])
            {
                MessageBox.Show(obj["message"].ToString(), "提示");
                notLogin = false;
            }
            else
            {
                userInfo = (JObject)obj["data"];
                // Throws if the returned data object has no phone field.
                Common.userPhone = userInfo["phone"].ToString();
            }
            if (!notLogin)
            {
                Common.login = false;
                Common.needUpdateRate = false;
                // The cookie is cleared before loginOut, so getCookie inside loginOut creates a
                // fresh empty container and the logout request carries no earlier session cookies.
                cookie = null;
                loginOut();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns data.state on success and an empty string on any failure.
        /// </summary>
        public static string AliState()
        {
            var obj = JsonUrl(comUrl + "/geAliAPIState", "POST", null, getCookie());
            if (!(bool)obj["success"])
            {
                return "";
            }
            return (string)obj["data"]["state"];
        }

        public static JObject getVipMenu()
        {
            return JsonUrl(comUrl + "/getVipMenu", "POST", null, getCookie());
        }

        public static string getConfigKeyRemark(string key)
        {
            var obj = JsonUrl(comUrl + "/getConfigVal/" + key, "POST", null, getCookie());
            if (!(bool)obj["success"])
            {
                return "";
            }
            return (string)obj["data"]["remark"];
        }

        public static JObject getVipOrder()
        {
            return JsonUrl(comUrl + "/getVipOrder", "POST", null, getCookie());
        }

        public static bool getZhuZhuYunKey()
        {
            var obj = JsonUrl(comUrl + "/getZhuZhuYunKey", "POST", null, getCookie());
            if (!(bool)obj["success"])
            {
                return false;
            }
            Common.ZHUZHUYUN_APPID = (string)obj["data"]["appid"];
            Common.ZHUZHUYUN_OUTERID = (string)obj["data"]["outerid"];
            return true;
        }

        /// <summary>
        /// The segments are appended in the order type, vipId, price with nothing between them but
        /// slashes.
        /// </summary>
        public static JObject vipPay(string type, string vipId, string price)
        {
            return JsonUrl(comUrl + "/vipPay/" + type + "/" + vipId + "/" + price, "POST", null, getCookie());
        }

        public static JObject login(string phone, string password)
        {
            JObject data = new JObject();
            data.Add("phone", phone);
            data.Add("password", password);
            return JsonUrl(comUrl + "/login", "POST", data, getCookie());
        }

        /// <summary>
        /// Lazily creates the shared container on first use and returns the same instance
        /// afterwards.
        /// </summary>
        public static CookieContainer getCookie()
        {
            if (cookie == null)
            {
                cookie = new CookieContainer();
            }
            return cookie;
        }

        /// <summary>
        /// The cookie parameter shadows the static field; passing null sends the request without a
        /// container.
        /// </summary>
        public static JObject JsonUrl(string url, string type, JObject jsonData, CookieContainer cookie)
        {
            var returnString = string.Empty;
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = type;
            if (cookie != null)
                request.CookieContainer = cookie;
            // The timeout is in milliseconds, so 10 seconds.
            request.Timeout = 10000;
            request.ContentType = "application/json";

            try
            {
                // A body is written only when jsonData is given. ContentLength is the UTF-8 byte
                // count, so multibyte characters make it larger than the string length.
                if (jsonData != null)
                {
                    byte[] byteData = Encoding.UTF8.GetBytes(jsonData.ToString());
                    request.ContentLength = byteData.Length;

                    using (var writeStream = request.GetRequestStream())
                    {
                        writeStream.Write(byteData, 0, byteData.Length);
                        writeStream.Close();
                    }
                }

                // GetResponse throws a WebException on timeouts and error status codes, which
                // sends control to the catch block.
                var response = (HttpWebResponse)request.GetResponse();
                var responseStream = response.GetResponseStream();

                using (var readStream = new System.IO.StreamReader(responseStream, Encoding.UTF8))
                {
                    returnString = readStream.ReadToEnd();
                }
                // JObject.Parse throws when the body is not a single JSON object, for example an
                // array or an HTML error page, and that also ends in the fallback.
                return JObject.Parse(returnString);
            }
            catch (Exception)
            {
                // The fallback uses the same success, message and code keys as a server reply, so
                // casts such as (bool)obj["success"] in callers still work.
                JObject dataO = new JObject();
                dataO.Add("success", false);
                dataO.Add("message", "服务器开小差了，请稍等再试吧！");
                dataO.Add("code", 500);
                return dataO;
            }
        }
    }
}
