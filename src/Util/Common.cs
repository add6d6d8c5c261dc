/*
 * Static state shared across the program: the signed-in phone, the login flag, the
 * progress-refresh switch, third-party ids and one cookie container reused by HTTP calls.
 */
using System.Net;

namespace SolvaRen.Util
{
    /// <summary>
    /// 全局状态：登录账号、登录状态、任务列表刷新开关与三方参数
    /// </summary>
    class Common
    {
        public static string userPhone = "";
        public static bool login = false;
        // 为 true 时主界面持续刷新任务进度
        public static bool needUpdateRate = false;
        public static string ZHUZHUYUN_APPID = "";
        public static string ZHUZHUYUN_OUTERID = "";
        public static CookieContainer cookie = new CookieContainer();
    }
}
