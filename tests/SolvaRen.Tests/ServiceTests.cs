/*
 * Tests APIUtil against Env.Server: registration and login, password reset, paid query count, the
 * cuofen permission and VIP payment. Env.Server.Service exposes the codes it sent and lets a test
 * grant count, cuofen access or payment. Each outcome therefore depends only on calls the test
 * itself makes.
 */
using Newtonsoft.Json.Linq;
using SolvaRen.API;
using SolvaRen.Util;
using System.Collections.Generic;
using Xunit;

namespace SolvaRen.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void RegisterLoginAndZhuZhuYunKey()
        {
            Env.FreshDb();
            string phone = "13700000001";
            Assert.True((bool)APIUtil.registerPhoneCode(phone)["success"]);
            // A code the service never sent is rejected.
            Assert.False((bool)APIUtil.register("000000", phone, "pw1")["success"]);
            Assert.True((bool)APIUtil.register(Env.Server.Service.SentCodes[phone], phone, "pw1")["success"]);
            Assert.False((bool)APIUtil.login(phone, "wrong")["success"]);
            JObject login = APIUtil.login(phone, "pw1");
            Assert.True((bool)login["success"]);
            Assert.NotEmpty(login["data"]["token"].ToString());

            // After login the key call succeeds and sets the outer id to the phone; the welcome
            // request then carries those ids and the shared cookie.
            Assert.True(APIUtil.getZhuZhuYunKey());
            Assert.Equal(phone, Common.ZHUZHUYUN_OUTERID);
            string welcome = HttpUtil.Post(Tool.getConfig("WELCOME_URL") + "?appid=" + Common.ZHUZHUYUN_APPID + "&outerid=" + Common.ZHUZHUYUN_OUTERID,
                new Dictionary<string, string>(), Common.cookie);
            Assert.True((bool)JObject.Parse(welcome)["success"]);

            APIUtil.loginOut();
            // Once logged out, the key can no longer be fetched.
            Assert.False(APIUtil.getZhuZhuYunKey());
        }

        [Fact]
        public void ForgetResetsThePasswordOfTheSessionThatAskedForTheCode()
        {
            string phone = Env.SignIn(0);
            // Clearing APIUtil.cookie starts a new session, and a code is accepted only in the
            // session that requested it.
            APIUtil.cookie = null;
            // An unregistered phone gets no code.
            Assert.False((bool)APIUtil.forgetPhoneCode("13600000000")["success"]);
            Assert.True((bool)APIUtil.forgetPhoneCode(phone)["success"]);
            string code = Env.Server.Service.SentCodes[phone];
            APIUtil.cookie = null;
            Assert.False((bool)APIUtil.forget(code, phone, "new")["success"]);
            APIUtil.cookie = null;
            APIUtil.forgetPhoneCode(phone);
            Assert.True((bool)APIUtil.forget(Env.Server.Service.SentCodes[phone], phone, "new")["success"]);
            // After the reset the previous password fails and the new one works.
            Assert.False((bool)APIUtil.login(phone, "secret")["success"]);
            Assert.True((bool)APIUtil.login(phone, "new")["success"]);
        }

        [Fact]
        public void PushSearchOrderLogSpendsOnlyTheCountATestGives()
        {
            string phone = Env.SignIn(0);
            // With zero count even one query is refused. After 3 are given, 4 is refused, exactly
            // 3 is accepted, and then nothing remains.
            Assert.False((bool)APIUtil.pushSearchOrderLog(1, "中通", "ZT1\n")["success"]);
            Env.Server.Service.GiveCount(phone, 3);
            Assert.False((bool)APIUtil.pushSearchOrderLog(4, "中通", "ZT1\n")["success"]);
            Assert.True((bool)APIUtil.pushSearchOrderLog(3, "中通", "ZT1\n")["success"]);
            Assert.False((bool)APIUtil.pushSearchOrderLog(1, "中通", "ZT1\n")["success"]);
        }

        [Fact]
        public void CuofenIsAllowedOnlyWhenTheServiceGrantsIt()
        {
            string phone = Env.SignIn(0);
            // userInfo is set by hand from getUserInfo, since isUseCuoFen reads only that cached
            // object.
            JObject info = APIUtil.JsonUrl(APIUtil.comUrl + "/getUserInfo", "POST", new JObject { ["token"] = APIUtil.token }, APIUtil.getCookie());
            APIUtil.userInfo = (JObject)info["data"];
            Assert.False(Tool.isUseCuoFen());

            Env.Server.Service.GrantCuofen(phone);
            info = APIUtil.JsonUrl(APIUtil.comUrl + "/getUserInfo", "POST", new JObject { ["token"] = APIUtil.token }, APIUtil.getCookie());
            APIUtil.userInfo = (JObject)info["data"];
            Assert.True(Tool.isUseCuoFen());
        }

        [Fact]
        public void VipOrderStaysUnpaidUntilTheTestsOwnCallPaysIt()
        {
            Env.SignIn(0);
            JObject plan = (JObject)APIUtil.getVipMenu()["data"][0];
            JObject pay = APIUtil.vipPay("alipay", plan["id"].ToString(), plan["price"].ToString());
            Assert.True((bool)pay["success"]);
            // The payment code embeds the order id.
            Assert.Contains(pay["data"]["order_id"].ToString(), pay["data"]["code"].ToString());
            // Until the order is paid, the order check fails and no query count is available.
            Assert.False((bool)APIUtil.getVipOrder()["success"]);
            Assert.False((bool)APIUtil.pushSearchOrderLog(1, "中通", "ZT1\n")["success"]);

            Env.Server.Service.MarkPaid(pay["data"]["order_id"].ToString());
            Assert.True((bool)APIUtil.getVipOrder()["success"]);
            // After MarkPaid, the plan's whole count can be spent in one push.
            Assert.True((bool)APIUtil.pushSearchOrderLog((int)plan["count"], "中通", "ZT1\n")["success"]);
        }
    }
}
