/*
 * Keeps OCR vendor credentials, endpoint, vendor choice and per-mode enable flags as one JSON
 * object. The object is stored as Base64 of DPAPI CurrentUser-encrypted bytes in a file beside the
 * program. Every read and write goes through LoadLocked under the Sync lock, so each property
 * access decrypts and parses the whole file again. Each save is a load-modify-write of the full
 * object. Text-mode flags default to on and table-mode flags to off, and table flags can fall back
 * to an older tableInterface key.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WordCount.Tools;

namespace CommonTools
{
    // OCR 凭据与设置：保存在程序目录的 ocr.dat（DPAPI CurrentUser 加密后 Base64）。
    public static class OcrSettings
    {
        private const string FileName = "ocr.dat";

        /// <summary>
        /// Serialises the load-modify-write sequences within this process so two saves cannot
        /// overwrite each other's keys. Composite properties such as HasBaidu take it once per Get,
        /// not across the pair.
        /// </summary>
        private static readonly object Sync = new object();

        public const string VendorBaidu = "baidu";
        public const string VendorYoudao = "youdao";

        public static string BaiduClientID => Get("baiduClientID");
        public static string BaiduClientSecret => Get("baiduClientSecret");
        public static string YoudaoClientID => Get("youdaoClientID");
        public static string YoudaoClientSecret => Get("youdaoClientSecret");

        public static string BaiduEndpoint => Get("baiduEndpoint");

        public static void SaveBaiduEndpoint(string endpoint)
        {
            lock (Sync)
            {
                var obj = LoadLocked();
                obj["baiduEndpoint"] = (endpoint ?? "").Trim();
                WriteLocked(obj);
            }
        }

        // vendor：baidu 或 youdao，未设置或无法识别时为 baidu。
        public static string Vendor =>
            Get("vendor").ToLowerInvariant() == VendorYoudao ? VendorYoudao : VendorBaidu;

        public static bool IsYoudao => Vendor == VendorYoudao;
        public static bool IsBaidu => !IsYoudao;

        public static void SaveVendor(string vendor)
        {
            // Saving is case-sensitive: only the exact youdao constant is kept, and any other
            // string is stored as baidu.
            SaveKey("vendor", vendor == VendorYoudao ? VendorYoudao : VendorBaidu);
        }

        // 文字模式/表格模式各厂商的启用开关：两厂商各管各的，互不影响。
        // 读取时若新键不存在（旧版设置文件），回落到旧的 tableInterface，保证原有配置不丢失。

        public static bool YoudaoTextEnabled => Flag("youdaoText", true, null);
        public static bool BaiduTextEnabled => Flag("baiduText", true, null);
        public static bool YoudaoTableEnabled => Flag("youdaoTable", false, "youdao:table");
        public static bool BaiduTableEnabled => Flag("baiduTable", false, "baidu:table");

        // 当前厂商下、文字/表格模式是否启用
        public static bool TextEnabled => IsYoudao ? YoudaoTextEnabled : BaiduTextEnabled;
        public static bool TableEnabled => IsYoudao ? YoudaoTableEnabled : BaiduTableEnabled;

        public static void SaveYoudaoText(bool on) { SaveFlag("youdaoText", on); }
        public static void SaveBaiduText(bool on) { SaveFlag("baiduText", on); }
        public static void SaveYoudaoTable(bool on) { SaveFlag("youdaoTable", on); }
        public static void SaveBaiduTable(bool on) { SaveFlag("baiduTable", on); }

        private static void SaveFlag(string key, bool on) { SaveKey(key, on ? "true" : "false"); }

        private static bool Flag(string key, bool defaultValue, string legacyValue)
        {
            lock (Sync)
            {
                var obj = LoadLocked();
                var v = obj[key];
                if (v != null && v.Type != JTokenType.Null)
                {
                    // bool.TryParse accepts true or false in any case. An unparseable value gives
                    // the default rather than falling through to the legacy key.
                    return bool.TryParse(v.ToString(), out var b) ? b : defaultValue;
                }
                // 新键不存在 → 兼容旧版单一 tableInterface：值等于本模式才视为开启
                if (legacyValue != null && obj["tableInterface"] != null && obj["tableInterface"].ToString().Trim() == legacyValue)
                {
                    return true;
                }
                return defaultValue;
            }
        }

        private static void SaveKey(string key, string value)
        {
            lock (Sync)
            {
                var obj = LoadLocked();
                obj[key] = (value ?? "").Trim();
                WriteLocked(obj);
            }
        }

        /// <summary>
        /// Both the ID and the secret must be non-empty after trimming, and a missing file or key
        /// counts as empty.
        /// </summary>
        public static bool HasBaidu => BaiduClientID.Length > 0 && BaiduClientSecret.Length > 0;
        public static bool HasYoudao => YoudaoClientID.Length > 0 && YoudaoClientSecret.Length > 0;
        public static bool HasAny => HasBaidu || HasYoudao;
        public static bool HasSelectedVendor => IsYoudao ? HasYoudao : HasBaidu;

        public static void SaveBaidu(string clientID, string clientSecret)
        {
            Save("baiduClientID", clientID, "baiduClientSecret", clientSecret);
        }

        public static void SaveYoudao(string clientID, string clientSecret)
        {
            Save("youdaoClientID", clientID, "youdaoClientSecret", clientSecret);
        }

        private static void Save(string idKey, string id, string secretKey, string secret)
        {
            lock (Sync)
            {
                var obj = LoadLocked();
                obj[idKey] = (id ?? "").Trim();
                obj[secretKey] = (secret ?? "").Trim();
                WriteLocked(obj);
            }
        }

        // ---- 读取 ----

        private static string Get(string key)
        {
            lock (Sync)
            {
                var v = LoadLocked()[key];
                // A missing key and a JSON null both read as an empty string, so callers can test
                // Length without null checks.
                return v == null || v.Type == JTokenType.Null ? "" : v.ToString().Trim();
            }
        }

        private static string DataPath()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName);
        }

        private static JObject LoadLocked()
        {
            try
            {
                var path = DataPath();
                // An absent file is treated as an empty object, so every getter returns its
                // default.
                if (!File.Exists(path)) return new JObject();
                var text = File.ReadAllText(path, Encoding.UTF8).Trim();
                var bytes = Convert.FromBase64String(text);
                var plain = ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser);
                var json = Encoding.UTF8.GetString(plain);
                return JObject.Parse(json) ?? new JObject();
            }
            catch
            {
                // Bad Base64, data encrypted by another Windows user or machine, and invalid JSON
                // all read as empty settings. The next save writes that empty object plus its own
                // keys over the unreadable file.
                return new JObject();
            }
        }

        private static void WriteLocked(JObject obj)
        {
            try
            {
                var json = obj.ToString();
                // CurrentUser scope means only the same Windows user account can decrypt the file,
                // and no extra entropy is supplied.
                var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
                File.WriteAllText(DataPath(), Convert.ToBase64String(protectedBytes), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                // Write failures are logged and not rethrown, so a Save call returns normally even
                // when nothing was written.
                CommonHelper.AddLog("保存 OCR 凭据失败：" + ex.Message);
            }
        }
    }
}
