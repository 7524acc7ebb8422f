using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using WordCount.Tools;

namespace CommonTools
{
    /// <summary>
    /// 账号与授权：专业版、高级专业版只认授权服务器确认过的结果。
    /// 服务器最近一次的答复保存在程序目录的 license.dat（DPAPI CurrentUser 加密后 Base64）。
    /// </summary>
    public static class LicenseService
    {
        private const string FileName = "license.dat";
        public const string SeniorPlan = "senior_year";
        private const int OfflineDays = 7;                      //超过这么多天没有联网确认，需要点「刷新授权」
        private static readonly string[] Fields = { "token", "product", "plan", "plan_text", "status", "expire_at" };
        private static readonly object Sync = new object();
        private static JObject state = Load();

        public static bool IsLoggedIn => Get("token").Length > 0;
        public static string Email => Get("email");
        public static string Product => Get("product");
        public static string Plan => Get("plan");
        public static string PlanText => Get("plan_text");
        public static string Status => Get("status");
        public static string ExpireAt => Get("expire_at");
        public static string ExpireDateText => ParseDate(ExpireAt, out DateTime d) ? d.ToString("yyyy-MM-dd") : ExpireAt;
        public static bool IsExpired => ParseDate(ExpireAt, out DateTime d) && d < DateTime.Now;

        //专业版：登录有效、服务器确认 active、有套餐、未到期、近期联网确认过
        public static bool HasPro()
        {
            DateTime expire, checkedAt;
            return IsLoggedIn && Status == "active" && Plan.Length > 0
                && ParseDate(ExpireAt, out expire) && expire >= DateTime.Now
                && ParseDate(Get("checked_at"), out checkedAt) && checkedAt <= DateTime.Now
                && (DateTime.Now - checkedAt).TotalDays < OfflineDays;
        }

        public static bool HasSenior()
        {
            return HasPro() && Plan == SeniorPlan;
        }

        public static LicenseResult Login(string email, string password)
        {
            return Ask("/api/license/login", "email=" + Uri.EscapeDataString(email) + "&password=" + Uri.EscapeDataString(password), email);
        }

        //联网重新校验本机的登录与授权
        public static LicenseResult Refresh()
        {
            if (!IsLoggedIn)
            {
                return new LicenseResult { Code = "not_logged_in", Message = "请先登录账号。" };
            }
            return Ask("/api/license/refresh", "token=" + Uri.EscapeDataString(Get("token")), null);
        }

        public static void Logout()
        {
            lock (Sync)
            {
                state = new JObject();
                try { File.Delete(DataPath()); } catch { }
            }
        }

        public static string RegisterUrl() { return SiteUrl("/register"); }
        public static string ForgotUrl() { return SiteUrl("/forgot_password"); }
        public static string RenewUrl() { return SiteUrl("/renew"); }
        public static string AccountUrl() { return SiteUrl("/account"); }

        /// <summary>取公告；连不上服务器或答复无法解析时 Ok 为 false。</summary>
        public static AnnouncementResult FetchAnnouncements()
        {
            AnnouncementResult result = new AnnouncementResult();
            try
            {
                JObject r = JObject.Parse(CommonHelper.GetHtmlContent(SiteUrl("/api/announcements"), 10000, null).Html);
                foreach (JToken a in (JArray)r["items"])
                {
                    result.Items.Add(new Announcement
                    {
                        Title = Str(a, "title"), Body = Str(a, "body"), LinkUrl = Str(a, "link_url"), LinkText = Str(a, "link_text")
                    });
                }
                result.Rev = Str(r, "rev");
                result.Ok = true;
            }
            catch (Exception)
            {
                result.Items.Clear();
            }
            return result;
        }

        private static string SiteUrl(string path)
        {
            return "https://" + UpdateManager.getInstance().getDomainName() + path;
        }

        //向授权服务器提交，并按答复更新本机保存的状态：被拒绝时登录失效，授权信息保留
        private static LicenseResult Ask(string path, string form, string email)
        {
            JObject r;
            try
            {
                r = JObject.Parse(CommonHelper.PostStrData(SiteUrl(path), form + "&device=" + Uri.EscapeDataString(Environment.MachineName), null, null));
            }
            catch (Exception)
            {
                return new LicenseResult { Code = "network", Message = "无法连接授权服务器，请检查网络后重试。" };
            }
            LicenseResult result = new LicenseResult { Ok = r.Value<bool?>("ok") == true, Code = Str(r, "code"), Message = Str(r, "message") };
            lock (Sync)
            {
                foreach (string k in Fields)
                {
                    if (r[k] != null) state[k] = Str(r, k);
                }
                if (result.Ok)
                {
                    state["checked_at"] = DateTime.Now.ToString("o");
                    if (email != null) state["email"] = email;
                }
                else
                {
                    state.Remove("token");
                }
                Write();
            }
            result.Ok = result.Ok && IsLoggedIn;
            if (!result.Ok && result.Message.Length == 0)
            {
                result.Message = "授权服务器未通过本次请求。";
            }
            return result;
        }

        private static string Str(JToken obj, string key)
        {
            JToken v = obj[key];
            return v == null || v.Type == JTokenType.Null ? "" : v.ToString().Trim();
        }

        private static bool ParseDate(string s, out DateTime d)
        {
            return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out d);
        }

        private static string Get(string key)
        {
            lock (Sync)
            {
                return Str(state, key);
            }
        }

        private static string DataPath()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName);
        }

        private static JObject Load()
        {
            try
            {
                byte[] bytes = Convert.FromBase64String(File.ReadAllText(DataPath(), Encoding.UTF8).Trim());
                return JObject.Parse(Encoding.UTF8.GetString(ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser)));
            }
            catch
            {
                return new JObject();
            }
        }

        private static void Write()
        {
            try
            {
                byte[] bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(state.ToString()), null, DataProtectionScope.CurrentUser);
                File.WriteAllText(DataPath(), Convert.ToBase64String(bytes), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                CommonHelper.AddLog("保存授权信息失败：" + ex.Message);
            }
        }
    }

    /// <summary>登录 / 刷新授权的结果：Code 是服务器给的原因代码（如 device_limit），Message 给用户看。</summary>
    public class LicenseResult
    {
        public bool Ok;
        public string Code = "";
        public string Message = "";
    }
}
