using Newtonsoft.Json.Linq;
using SolvaRen.API;
using SolvaRen.Stubs;
using SolvaRen.Util;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace SolvaRen.Tests
{
    /// <summary>
    /// One stand-in server for the run; each test gets a new database pointed at it.
    /// </summary>
    static class Env
    {
        private static StubServer server;
        private static long nextPhone = DateTime.Now.Ticks % 10000000;

        public static StubServer Server
        {
            get
            {
                if (server == null)
                {
                    var probe = new TcpListener(IPAddress.Loopback, 0);
                    probe.Start();
                    int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                    probe.Stop();
                    server = new StubServer(port);
                    server.Start();
                }
                return server;
            }
        }

        /// <summary>A new database whose address settings point at the stand-ins, as a local run sets them.</summary>
        public static void FreshDb()
        {
            SQLite.dbPath = Path.Combine(Path.GetTempPath(), "solvaren-test-" + Guid.NewGuid().ToString("N") + ".db");
            string url = Server.Url;
            Tool.saveConfig("SERVICE_URL", url + "/api");
            Tool.saveConfig("WELCOME_URL", url + "/mini/welcome/");
            Tool.saveConfig("ZTO_API_URL", url + "/zto");
            Tool.saveConfig("JITU_API_URL", url + "/jitu");
            Tool.saveConfig("FENGWANG_API_URL", url + "/fengwang");
            Tool.saveConfig("BAIDU_TOKEN_URL", url + "/baidu/token");
            Tool.saveConfig("BAIDU_API_URL", url + "/baidu/express");
            Tool.saveConfig("PROXY_HOST", "127.0.0.1");
            Tool.saveConfig("PROXY_PORT", Server.Port.ToString());
            APIUtil.comUrl = Tool.getConfig("SERVICE_URL");
            APIUtil.cookie = null;
            APIUtil.userInfo = null;
        }

        /// <summary>Registers and signs in a new account; count paid queries are given by the test's own call.</summary>
        public static string SignIn(int count)
        {
            FreshDb();
            string phone = "139" + (nextPhone++).ToString("D8");
            APIUtil.registerPhoneCode(phone);
            APIUtil.register(Server.Service.SentCodes[phone], phone, "secret");
            JObject login = APIUtil.login(phone, "secret");
            APIUtil.token = login["data"]["token"].ToString();
            Common.userPhone = phone;
            if (count > 0) Server.Service.GiveCount(phone, count);
            return phone;
        }
    }
}
