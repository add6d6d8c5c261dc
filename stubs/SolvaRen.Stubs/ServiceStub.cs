// Stand-in: the product's own web service (sign-in, quota and payment). Accounts start with no
// paid query count and without the cuofen permission; only a test's own call gives either.
// Billing answers unpaid: an order is paid only when a test's own call (MarkPaid) says so.
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolvaRen.Stubs
{
    public class ServiceStub
    {
        class Account { public string Password; public int Count; public bool Cuofen; }
        class Session { public string CodePhone, Code, CodeKind, Phone, OrderId; }
        class Order { public string Phone; public int Count; public bool Paid; }

        private readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>();
        private readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        private readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
        private readonly Dictionary<string, Order> orders = new Dictionary<string, Order>();
        private readonly Random random = new Random();
        /// <summary>The plans: a fixed price gives a fixed count; an empty price is paid as the buyer chooses, 10 queries a yuan.</summary>
        public readonly JArray VipMenu = new JArray(
            new JObject { ["id"] = "1", ["name"] = "100次", ["price"] = "10", ["count"] = 100 },
            new JObject { ["id"] = "2", ["name"] = "1200次", ["price"] = "100", ["count"] = 1200 },
            new JObject { ["id"] = "3", ["name"] = "自定义金额（每元10次）", ["price"] = "", ["count"] = 10 });
        public readonly Dictionary<string, string> ConfigRemarks = new Dictionary<string, string>
        {
            { "登录界面左边内容", "本地替身服务" }, { "登录界面右边内容", "本地替身服务" }
        };
        /// <summary>The last code "sent" to each phone, as printed.</summary>
        public readonly Dictionary<string, string> SentCodes = new Dictionary<string, string>();

        /// <summary>A test's own call: adds paid queries to an account.</summary>
        public void GiveCount(string phone, int count) { lock (accounts) accounts[phone].Count += count; }

        /// <summary>A test's own call: the order is paid, and its queries are added to the account.</summary>
        public void MarkPaid(string orderId)
        {
            lock (accounts)
            {
                if (orders[orderId].Paid) return;
                orders[orderId].Paid = true;
                accounts[orders[orderId].Phone].Count += orders[orderId].Count;
            }
        }

        /// <summary>A test's own call: grants the cuofen permission.</summary>
        public void GrantCuofen(string phone) { lock (accounts) accounts[phone].Cuofen = true; }

        private static JObject Reply(bool success, string message, JToken data = null)
        {
            return new JObject { ["success"] = success, ["message"] = message, ["code"] = success ? 200 : 400, ["data"] = data };
        }

        public JObject Handle(string action, string body, string sid)
        {
            JObject req = body.Trim() == "" ? new JObject() : JObject.Parse(body);
            lock (accounts)
            {
                if (!sessions.ContainsKey(sid)) sessions[sid] = new Session();
                Session session = sessions[sid];
                Account account = session.Phone == null ? null : accounts[session.Phone];
                string[] parts = action.Split('/');
                switch (parts[0])
                {
                    case "sendPhoneCodeRegister":
                    case "sendPhoneCodeForget":
                        return SendCode(session, (string)req["phone"], parts[0] == "sendPhoneCodeRegister" ? "register" : "forget");
                    case "register":
                    case "forget":
                        return CheckCode(session, parts[0], (string)req["code"], (string)req["password"]);
                    case "login":
                        string phone = (string)req["phone"] ?? "";
                        if (!accounts.ContainsKey(phone) || accounts[phone].Password != (string)req["password"])
                            return Reply(false, "账号或密码错误");
                        session.Phone = phone;
                        string token = Guid.NewGuid().ToString("N");
                        tokens[token] = phone;
                        return Reply(true, "登录成功", new JObject { ["token"] = token });
                    case "loginOut":
                        session.Phone = null;
                        return Reply(true, "已退出");
                    case "getConfigVal":
                        string key = Uri.UnescapeDataString(parts.Length > 1 ? parts[1] : "");
                        return ConfigRemarks.ContainsKey(key) ? Reply(true, "", new JObject { ["remark"] = ConfigRemarks[key] }) : Reply(false, "配置不存在");
                }
                if (account == null)
                {
                    return Reply(false, "请先登录");
                }
                switch (parts[0])
                {
                    case "getUserInfo":
                        if (!tokens.ContainsKey((string)req["token"] ?? "") || tokens[(string)req["token"]] != session.Phone)
                            return Reply(false, "登录已失效");
                        return Reply(true, "", new JObject { ["phone"] = session.Phone, ["query_count"] = account.Count, ["cuofen"] = account.Cuofen ? 1 : 0 });
                    case "getZhuZhuYunKey":
                        return Reply(true, "", new JObject { ["appid"] = "solvaren", ["outerid"] = session.Phone });
                    case "pushSearchOrderLog":
                        int num = (int)req["order_num"];
                        if (num < 1) return Reply(false, "没有需要查询的单号");
                        if (account.Count < num) return Reply(false, string.Format("剩余查询次数不足（剩余{0}次，需要{1}次），请开通会员", account.Count, num));
                        account.Count -= num;
                        return Reply(true, "申请成功", new JObject { ["query_count"] = account.Count });
                    case "getVipMenu":
                        return Reply(true, "", VipMenu);
                    case "vipPay":
                        return Pay(session, parts);
                    case "getVipOrder":
                        if (session.OrderId == null) return Reply(false, "没有待支付的订单");
                        return orders[session.OrderId].Paid ? Reply(true, "支付成功，会员已开通") : Reply(false, "订单尚未支付，请完成支付后再试");
                }
                return Reply(false, "未知接口：" + action);
            }
        }

        /// <summary>vipPay/{type}/{plan id}/{price}: a new order for the session, and a pay code made from it.</summary>
        private JObject Pay(Session session, string[] parts)
        {
            if (parts.Length < 4 || (parts[1] != "alipay" && parts[1] != "wxpay")) return Reply(false, "支付方式错误");
            JToken plan = VipMenu.FirstOrDefault(p => (string)p["id"] == parts[2]);
            if (plan == null) return Reply(false, "套餐不存在");
            string price = (string)plan["price"];
            int count = (int)plan["count"];
            if (price == "")
            {
                if (!decimal.TryParse(parts[3], out decimal amount) || amount <= 0) return Reply(false, "请正确输入金额");
                price = parts[3];
                count = (int)(amount * count);
            }
            string orderId = DateTime.Now.ToString("yyyyMMddHHmmss") + random.Next(1000, 10000);
            orders[orderId] = new Order { Phone = session.Phone, Count = count };
            session.OrderId = orderId;
            return Reply(true, "", new JObject { ["order_id"] = orderId, ["price"] = price, ["code"] = "solvaren-pay:" + parts[1] + ":" + orderId + ":" + price });
        }

        private JObject SendCode(Session session, string phone, string kind)
        {
            phone = phone ?? "";
            if (phone.Length != 11) return Reply(false, "请输入正确的手机号");
            if (kind == "register" && accounts.ContainsKey(phone)) return Reply(false, "该手机号已注册");
            if (kind == "forget" && !accounts.ContainsKey(phone)) return Reply(false, "该手机号未注册");
            session.CodePhone = phone;
            session.CodeKind = kind;
            session.Code = random.Next(100000, 1000000).ToString();
            SentCodes[phone] = session.Code;
            Console.WriteLine("[stand-in] code for " + phone + ": " + session.Code);
            return Reply(true, "验证码已发送");
        }

        private JObject CheckCode(Session session, string kind, string code, string password)
        {
            if (session.Code == null || session.CodeKind != kind || session.Code != code) return Reply(false, "验证码错误");
            if (string.IsNullOrEmpty(password)) return Reply(false, "请输入密码");
            if (kind == "register") accounts[session.CodePhone] = new Account();
            accounts[session.CodePhone].Password = password;
            session.Code = null;
            return Reply(true, kind == "register" ? "注册成功" : "密码已重置");
        }
    }
}
