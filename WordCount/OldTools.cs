/*
 * Creates and cleans up desktop shortcuts to the running executable through the Shell link COM
 * object. It also has helpers that shorten strings, collect files by wildcard and detect an
 * installed Word through the registry. RefreshShortcut deletes other desktop .lnk files whose
 * resolved target lies in the program folder, using ResolveShortcutTarget and guarded by
 * IsRootOrDesktop, then recreates the named shortcut with createShortcut. GetAllFilesFromPath
 * splits a filter list and runs the recursive helper once per pattern.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace WordCount
{
    /// <summary>
    /// 轻量级文件/路径工具类：快捷方式创建、路径处理等。
    /// 快捷方式通过 COM Shell IShellLink 接口操作。
    /// </summary>
    public partial class OldTools
    {
        // ==================== 快捷方式（Shell IShellLink COM）====================

        private const int MAX_PATH_LNK = 260;

        /// <summary>
        /// COM calls methods by slot, so these declarations must stay in the native interface
        /// order; reordering or removing one shifts every later call.
        /// </summary>
        [ComImport]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [Guid("000214F9-0000-0000-C000-000000000046")]
        internal interface IShellLink
        {
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cchMaxPath, IntPtr pfd, int fFlags);
            void GetIDList(out IntPtr ppidl);
            void SetIDList(IntPtr pidl);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cchMaxName);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cchMaxPath);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cchMaxPath);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
            void GetHotkey(out short pwHotkey);
            void SetHotkey(short wHotkey);
            void GetShowCmd(out int piShowCmd);
            void SetShowCmd(int iShowCmd);
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cchIconPath, out int piIcon);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, int dwReserved);
            void Resolve(IntPtr hwnd, int fFlags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
        }

        // Shell 的 ShellLink COM 类（CLSID_ShellLink）
        [ComImport]
        [Guid("00021401-0000-0000-C000-000000000046")]
        internal class ShellLink
        {
        }

        public static void createShortcut(string filename, string description)
        {
            // Creating ShellLink makes the Shell COM object, and the cast queries its IShellLink
            // interface.
            IShellLink sl = (IShellLink)new ShellLink();
            sl.SetPath(Process.GetCurrentProcess().MainModule.FileName);
            sl.SetWorkingDirectory(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName));
            sl.SetDescription(description);
            // The same COM object is viewed as IPersistFile to write the .lnk file.
            IPersistFile persist = (IPersistFile)sl;
            string dp = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            try
            {
                persist.Save(Path.Combine(dp, filename + ".lnk"), false);
            }
            finally
            {
                // Releases the COM object even when Save throws.
                Marshal.ReleaseComObject(sl);
            }
        }

        /// <summary>
        /// 解析 .lnk 指向的目标路径（IPersistFile::Load + IShellLink::GetPath），
        /// 解析失败或目标为空返回 null。
        /// </summary>
        private static string ResolveShortcutTarget(string lnkPath)
        {
            object raw = null;
            try
            {
                // Mode 0 opens the link for reading only.
                raw = new ShellLink();
                ((IPersistFile)raw).Load(lnkPath, 0 /* STGM_READ */);
                IShellLink sl = (IShellLink)raw;
                StringBuilder sb = new StringBuilder(MAX_PATH_LNK);
                // The buffer holds 260 characters. A link that has no file-system path, such as
                // one to a virtual folder, gives "" and becomes null, which callers skip.
                sl.GetPath(sb, sb.Capacity, IntPtr.Zero, 0);
                string target = sb.ToString();
                return target.Length == 0 ? null : target;
            }
            catch
            {
                return null;
            }
            finally
            {
                // Release failures are swallowed so they cannot replace the result already chosen.
                if (raw != null)
                {
                    try { Marshal.ReleaseComObject(raw); } catch { }
                }
            }
        }

        /// <summary>当前目录是否为根目录或桌面（保护：该目录的 .lnk 不能按"指向本目录"误删）</summary>
        private static bool IsRootOrDesktop(string dir)
        {
            // Null counts as protected, so nothing is deleted when the folder is unknown.
            if (dir == null) return true;
            DirectoryInfo di = new DirectoryInfo(dir);
            // A drive root such as D:\ has no parent.
            if (di.Parent == null) return true;          // 根目录 d:\
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // Both paths are trimmed of a trailing backslash and compared ignoring case, so
            // C:\Users\x\Desktop\ matches C:\Users\x\Desktop.
            if (string.Equals(dir.TrimEnd('\\'), desktop.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// 清理桌面上指向【当前程序目录】的其他快捷方式，并刷新指向当前
        /// exe 的快捷方式。
        ///
        /// 识别方式：解析 .lnk 目标路径，以"目标位于本目录"为判据（独立于文件名）；
        /// 当前程序目录为根目录或桌面本身时不清理。
        /// </summary>
        public static void RefreshShortcut(string productName, string shortcutName)
        {
            // ---------- 清理指向本目录的旧快捷方式 ----------
            try
            {
                // Trimmed to match targetDir, which is also trimmed before the comparison.
                string curDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                if (!IsRootOrDesktop(AppDomain.CurrentDomain.BaseDirectory) && Directory.Exists(desktop))
                {
                    // Only top-level .lnk files on the user's desktop are checked; the shared
                    // public desktop is not.
                    foreach (string lnk in Directory.GetFiles(desktop, "*.lnk", SearchOption.TopDirectoryOnly))
                    {
                        // 当前版本快捷方式跳过（后面刷新它）
                        if (Path.GetFileNameWithoutExtension(lnk).Equals(shortcutName, StringComparison.OrdinalIgnoreCase))
                            continue;

                        string target = ResolveShortcutTarget(lnk);
                        if (target == null) continue;
                        // 先 GetFullPath 再取目录（非法路径跳过）
                        string targetDir;
                        // GetFullPath throws on malformed targets, and that link is skipped
                        // instead of ending the loop.
                        try { targetDir = Path.GetDirectoryName(Path.GetFullPath(target)); }
                        catch { continue; }
                        if (targetDir == null) continue;
                        // Example: with the program in D:\Tools\App\, a link to
                        // D:\Tools\App\old.exe has targetDir D:\Tools\App and is deleted, while a
                        // link to D:\Tools\App\sub\x.exe is kept.
                        if (!string.Equals(targetDir.TrimEnd('\\'), curDir, StringComparison.OrdinalIgnoreCase)) continue;

                        try
                        {
                            // A failed delete is ignored, and the outer catch means a failure here
                            // never stops the shortcut from being recreated.
                            File.Delete(lnk);
                            WordCount.Log.getInstance().record("清理旧快捷方式：" + lnk, WordCount.Log.LEVEL.INFO);
                        }
                        catch { }
                    }
                }
            }
            catch { }

            // ---------- 刷新当前版本快捷方式 ----------
            createShortcut(shortcutName, productName);
        }

        // ==================== 路径 / 文件工具 ====================

        public static string truncate(string s)
        {
            // Strings longer than 20 keep their first and last 10 characters with the original
            // length between them. Example: a 26-character string becomes first10 + "26" + last10,
            // 22 characters.
            if (s == null) return null;
            int len = s.Length;
            if (len > 20)
                return s.Substring(0, 10) + len.ToString() + s.Substring(len - 10, 10);
            return s;
        }

        /// <summary>
        /// Recursion goes through the public GetAllFilesFromPath, so each subfolder is searched
        /// with this same single pattern. Files in subfolders come before this folder's own files,
        /// and a missing folder yields an empty list.
        /// </summary>
        private static List<string> _GetAllFilesFromPath(string path, string filter, bool recursive = true)
        {
            List<string> l = new List<string>();
            if (!Directory.Exists(path)) return l;
            if (recursive)
            {
                // 递归搜子目录
                foreach (string dir in Directory.GetDirectories(path))
                {
                    l.AddRange(GetAllFilesFromPath(dir, filter, recursive));
                }
            }
            l.AddRange(Directory.GetFiles(path, filter));
            return l;
        }

        /// <summary>
        /// Patterns are split on ',' or '|'. For example, "*.doc|*.txt" runs two full searches and
        /// joins the results, so a file matching both patterns appears twice. A blank filter falls
        /// back to *.*.
        /// </summary>
        public static List<string> GetAllFilesFromPath(string path, string filters, bool recursive = true)
        {
            List<string> l = new List<string>();
            if (!string.IsNullOrWhiteSpace(filters))
            {
                foreach (string s in filters.Split(new[] { ",", "|" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    foreach (string file in _GetAllFilesFromPath(path, s, recursive))
                        l.Add(file);
                }
                return l;
            }
            else
            {
                return GetAllFilesFromPath(path, "*.*", recursive);
            }
        }

        /// <summary>
        /// 检查 Word 是否已安装（检测注册表 11.0–16.0，含 WOW6432Node）。
        /// </summary>
        public static bool CheckOfficeInstalled()
        {
            // Looks for the Word InstallRoot key of Office 11.0, 12.0, 14.0, 15.0 and 16.0 in both
            // the native and WOW6432Node registry views; any one key present counts as installed.
            Microsoft.Win32.RegistryKey lm = Microsoft.Win32.Registry.LocalMachine;
            Microsoft.Win32.RegistryKey word11 = lm.OpenSubKey("SOFTWARE\\Microsoft\\Office\\11.0\\Word\\InstallRoot\\");
            Microsoft.Win32.RegistryKey word12 = lm.OpenSubKey("SOFTWARE\\Microsoft\\Office\\12.0\\Word\\InstallRoot\\");
            Microsoft.Win32.RegistryKey word14 = lm.OpenSubKey("SOFTWARE\\Microsoft\\Office\\14.0\\Word\\InstallRoot\\");
            Microsoft.Win32.RegistryKey word15 = lm.OpenSubKey("SOFTWARE\\Microsoft\\Office\\15.0\\Word\\InstallRoot");
            Microsoft.Win32.RegistryKey word16 = lm.OpenSubKey("SOFTWARE\\Microsoft\\Office\\16.0\\Word\\InstallRoot\\");

            Microsoft.Win32.RegistryKey word11Wow = lm.OpenSubKey("SOFTWARE\\WOW6432Node\\Microsoft\\Office\\11.0\\Word\\InstallRoot\\");
            Microsoft.Win32.RegistryKey word12Wow = lm.OpenSubKey("SOFTWARE\\WOW6432Node\\Microsoft\\Office\\12.0\\Word\\InstallRoot\\");
            Microsoft.Win32.RegistryKey word14Wow = lm.OpenSubKey("SOFTWARE\\WOW6432Node\\Microsoft\\Office\\14.0\\Word\\InstallRoot\\");
            Microsoft.Win32.RegistryKey word15Wow = lm.OpenSubKey("SOFTWARE\\WOW6432Node\\Microsoft\\Office\\15.0\\Word\\InstallRoot");
            Microsoft.Win32.RegistryKey word16Wow = lm.OpenSubKey("SOFTWARE\\WOW6432Node\\Microsoft\\Office\\16.0\\Word\\InstallRoot\\");

            bool installed = word11 != null || word12 != null || word14 != null || word15 != null || word16 != null ||
                   word11Wow != null || word12Wow != null || word14Wow != null || word15Wow != null || word16Wow != null;
            // The keys are closed only after the result has been computed, since the check needs
            // them to be non-null.
            foreach (Microsoft.Win32.RegistryKey key in new[] { word11, word12, word14, word15, word16, word11Wow, word12Wow, word14Wow, word15Wow, word16Wow })
                if (key != null) key.Close();
            return installed;
        }
    }
}
