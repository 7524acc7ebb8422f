/*
 * Keeps WordCount.ini beside the program as a list of lines, and each call rereads the whole file.
 * GetValue and SetValue both go through Find, which searches only the first section whose name
 * matches. SetValue edits that list and rewrites the whole file as UTF-8 without a byte-order
 * mark. Both methods hold the same lock, so two calls here never interleave a read with a write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace WordCount.Tools
{
    /// <summary>
    /// 读写程序目录下的 WordCount.ini（节名、键名不区分大小写）。
    /// </summary>
    public static class IniHelper
    {
        private static readonly object Sync = new object();

        public static string IniPath()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WordCount.ini");
        }

        /// <summary>取值，没有这个键时返回空串。</summary>
        public static string GetValue(string section, string key)
        {
            lock (Sync)
            {
                List<string> lines = ReadLines();
                int i = Find(lines, section, key, out _);
                if (i < 0) return "";
                string line = lines[i];
                // Everything after the first '=' is the value, so "a=b=c" gives "b=c"; spaces
                // around it are trimmed.
                return line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public static void SetValue(string section, string key, string value)
        {
            lock (Sync)
            {
                List<string> lines = ReadLines();
                int end;
                int i = Find(lines, section, key, out end);
                // A null value is stored as an empty string.
                string entry = key + "=" + (value ?? "");
                if (i >= 0) lines[i] = entry;
                else if (end >= 0) lines.Insert(end, entry);
                else
                {
                    lines.Add("[" + section + "]");
                    lines.Add(entry);
                }
                // A failed write is only logged, so the caller gets no error.
                try
                {
                    File.WriteAllLines(IniPath(), lines.ToArray(), new UTF8Encoding(false));
                }
                catch (Exception e)
                {
                    Log.getInstance().record("写入配置失败：" + e.Message, Log.LEVEL.ERROR);
                }
            }
        }

        private static List<string> ReadLines()
        {
            try
            {
                // A missing or unreadable file reads as no lines, so GetValue returns "" and
                // SetValue starts a new file.
                if (File.Exists(IniPath())) return new List<string>(File.ReadAllLines(IniPath(), Encoding.UTF8));
            }
            catch { }
            return new List<string>();
        }

        //返回键所在行；找不到时 sectionEnd 是该节末尾可插入的位置（没有该节为 -1）
        private static int Find(List<string> lines, string section, string key, out int sectionEnd)
        {
            sectionEnd = -1;
            bool inSection = false;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // The next header ends the matching section, so a later section with the same
                    // name is never searched.
                    if (inSection) return -1;
                    inSection = line.Substring(1, line.Length - 2).Trim().Equals(section, StringComparison.OrdinalIgnoreCase);
                    if (inSection) sectionEnd = i + 1;
                    continue;
                }
                if (!inSection || line.Length == 0 || line[0] == ';' || line[0] == '#') continue;
                // The insert point moves past each real entry only. Example: the header is at
                // index 0, entries are at 1 and 2, and a blank line is at 3, so sectionEnd is 3
                // and a new key goes in before the blank line.
                sectionEnd = i + 1;
                int eq = line.IndexOf('=');
                // eq > 0 skips lines that begin with '='. The key compare ignores case and the
                // spaces around the name.
                if (eq > 0 && line.Substring(0, eq).Trim().Equals(key, StringComparison.OrdinalIgnoreCase)) return i;
            }
            return -1;
        }
    }
}
