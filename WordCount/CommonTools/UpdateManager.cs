/*
 * Checks a web server for a newer version of the application and, once the user agrees, downloads
 * a zip package, extracts it, and hands the file replacement to a generated batch script that runs
 * after this process exits. runUpdateCheck starts a silent background check when the ini enables
 * it. CheckUpdate(false) is the interactive path: it asks the server through checkLatestVer,
 * compares versions, downloads on a worker thread and calls InstallUpdate. InstallUpdate chooses
 * the exe to restart through ResolveTargetExe and ReadDeclaredExe before writing the script, then
 * ends the process with Environment.Exit(0). init must run first, because the current version goes
 * into the request URL and into the comparison.
 */
using System;
using System.IO;
using System.Text;
using CommonTools;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using WordCount;
using WordCount.Tools;

namespace CommonTools
{
    /// <summary>
    /// 更新逻辑：检查服务器最新版本号 → 下载包 → 生成自启动 .bat 覆盖文件
    /// 这样主进程退出后能自动完成覆盖并重启
    /// </summary>
    public class UpdateManager
    {
        /// <summary>
        /// 弹窗委托，默认使用 WinForms 的 MessageBox，可在启动时替换。
        /// </summary>
        public static Func<string, string, bool, System.Windows.Forms.DialogResult> ShowUpdateDialog
            = (msg, title, isYesNo) => System.Windows.Forms.MessageBox.Show(
                msg, title,
                isYesNo ? System.Windows.Forms.MessageBoxButtons.YesNo
                        : System.Windows.Forms.MessageBoxButtons.OK);

        /// <summary>
        /// InstallUpdate can only reach UPDATE_SUCC after Environment.Exit, so callers see
        /// UPDATE_FAIL or nothing. CheckUpdate returns UPDATE_DONT_NEED on every path, even after
        /// it starts a download.
        /// </summary>
        public enum UPDATE_RESULT
        {
            UPDATE_SUCC,
            UPDATE_FAIL,
            UPDATE_DONT_NEED
        }

        /// <summary>
        /// 更新代次，随检查版本请求一并发送给服务器。
        /// </summary>
        private const string GENERATION = "2";

        /// <summary>
        /// Created by the first getInstance call and shared from then on; getInstance is the only
        /// place that assigns it.
        /// </summary>
        private static UpdateManager instance;

        public static UpdateManager getInstance()
        {
            if(instance == null)
            {
                instance = new UpdateManager();
            }
            return instance;
        }

        /// <summary>
        /// 更新包内声明主程序文件名的清单文件名。
        /// </summary>
        private const string MainExeManifest = "elmetec_main.txt";

        /// <summary>
        /// Version text set by init. While it is null, the request sends an empty v parameter and
        /// CompareVersion falls back to a string comparison against null.
        /// </summary>
        private string applicationVersion;

        public void init(string ver)
        {
            applicationVersion = ver;
        }

        /// <summary>
        /// Starts a thread only when [AUTO_UPDATE] enabled is "true", ignoring case and surrounding
        /// spaces. The check is silent, so it never prompts. At most it stores latestVer in the ini
        /// and, when no newer version is found, removes a leftover zip and update_temp.
        /// </summary>
        public void runUpdateCheck()
        {
            string autoUpdate = IniHelper.GetValue("AUTO_UPDATE", "enabled");
            if (autoUpdate != null && autoUpdate.ToLower().Trim().Equals("true"))
            {
                Thread updateThread = new Thread(() => CheckUpdate(true)); //后台静默检查
                // A background thread, so a slow request does not keep the process alive after the
                // main window closes.
                updateThread.IsBackground = true;
                updateThread.Start();
            }
        }

        public string getMainVerStr()
        {
            return applicationVersion;
        }
        
        /// <summary>
        /// Returns the [system] domain value untrimmed, or a built-in host when that value is
        /// missing or blank. The result is therefore never null or blank.
        /// </summary>
        public string getDomainName()
        {
            string domain = IniHelper.GetValue("system", "domain");
            if(domain ==null || domain.Trim().Equals(""))
            {
                domain = "www.update-server.example";
            }
            return domain;
        }

        // ---------- 更新通道（通过 ini 区分） ----------

        /// <summary>读 ini [update] channel。</summary>
        private string GetUpdateChannel()
        {
            return IniHelper.GetValue("update", "channel");
        }

        /// <summary>
        /// 按通道取对应的检查脚本 + 参数：
        /// wps 用 /CheckVersion_WPS.php?v=&amp;ch=wps&amp;g=GENERATION；
        /// 其他一律用 /CheckVersion.php?v=&amp;ch=std&amp;g=GENERATION&amp;type=ALL。
        /// </summary>
        private string GetCheckVersionUrl()
        {
            // Only the exact, case-sensitive value "wps" selects the wps script; null or any other
            // value selects std. Example: version 1.2.3 on std gives
            // /CheckVersion.php?v=1.2.3&ch=std&g=2&type=ALL, and on wps the same URL without
            // &type=ALL.
            string ch = GetUpdateChannel() == "wps" ? "wps" : "std";
            string ver = getMainVerStr() ?? "";
            return (ch == "wps" ? "/CheckVersion_WPS.php" : "/CheckVersion.php")
                + "?v=" + Uri.EscapeDataString(ver) + "&ch=" + ch + "&g=" + GENERATION
                + (ch == "wps" ? "" : "&type=ALL");
        }

        // ---------- 版本比较：解析为 System.Version 进行完整比较 ----------

        /// <summary>
        /// 两个版本号都能解析为 Version 时按 Version 比较；a 不是版本号时视为相同，否则退化为字符串比较。
        /// </summary>
        private static int CompareVersion(string a, string b)
        {
            // Example: a=1.10.0 and b=1.9.2 both parse and the result is positive, where a plain
            // string comparison would rank 1.10.0 lower. If a is an HTML page it fails to parse, 0
            // is returned and no update is offered. The string comparison decides only when a
            // parses and b does not.
            Version va, vb;
            if (Version.TryParse(a?.Trim(), out va) && Version.TryParse(b?.Trim(), out vb))
            {
                return va.CompareTo(vb);
            }
            // 服务器答复不是版本号（如错误页）时不算新版本
            if (!Version.TryParse(a?.Trim(), out va)) return 0;
            // 兜底：本机版本无法解析为 Version 时退化为字符串比较
            return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 按通道取对应下载包名（std=ElmetecCount_Update.zip，
        /// wps=ElmetecCount_Update_WPS.zip）
        /// </summary>
        private string GetUpdateZipName()
        {
            return GetUpdateChannel() == "wps" ? "ElmetecCount_Update_WPS.zip" : "ElmetecCount_Update.zip";
        }

        /// <summary>
        /// Sends a request over HTTPS and takes the trimmed response body as the latest version,
        /// also saving it to [update] latestVer. Returns "" when there is no body or when the ini
        /// write throws. The body is not checked here; CompareVersion decides whether it is a
        /// version.
        /// </summary>
        public String checkLatestVer()
        {
            String domain = getDomainName();
            string latestVer = "";
            if (domain != null && !domain.Trim().Equals(""))
            {
                //设置属性
                HttpResult result = CommonHelper.GetHtmlContent("https://" + domain + GetCheckVersionUrl());
                //判断请求是否成功
                if (result != null && result.Html != null && !result.Html.Trim().Equals(""))
                {
                    // The try covers the ini write, so a failing SetValue discards the answer that
                    // was just read.
                    try
                    {
                        latestVer = result.Html.Trim();
                        IniHelper.SetValue("update", "latestVer", latestVer);
                    }
                    catch (Exception)
                    {
                        latestVer = "";
                    }
                }
            }
            return latestVer;
        }

        // ---------- 对外暴露 CheckUpdate 的入口 ----------
        /// <summary>检查更新入口，以静默方式调用 CheckUpdate(true)。</summary>
        public void CheckUpdateProxy()
        {
            CheckUpdate(true);
        }

        /// <summary>应用更新入口。silent=true 表示静默检查：不弹窗，发现新版本也直接返回；
        /// silent=false 时发现新版本弹窗确认后下载安装，无新版本时提示"已是最新"。</summary>
        public UPDATE_RESULT CheckUpdate(bool silent = false)
        {
            // 调试/内网部署：ini [debug] localUpdateZip = <绝对路径> 直接执行本地更新包，
            // 完全不访问外网（用于内网机器手动覆盖升级）。
            if (!silent)
            {
                // This branch exists only for interactive checks. When [debug] localUpdateZip
                // names an existing file, the server is never contacted and the method returns
                // whether or not the user accepts.
                string localZip = IniHelper.GetValue("debug", "localUpdateZip");
                if (localZip != null && !localZip.Trim().Equals("") && File.Exists(localZip.Trim()))
                {
                    localZip = localZip.Trim();
                    DialogResult rs = ShowUpdateDialog.Invoke("使用本地更新包安装？\n" + localZip, "本地更新", true);
                    if (rs == DialogResult.Yes)
                    {
                        // The values are copied into locals for the closure. Installation runs off
                        // the calling thread, and on success InstallUpdate exits the process, so
                        // no further message appears.
                        string lz = localZip, ldir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update_temp");
                        Thread localUpdateThread = new Thread(() =>
                        {
                            if (InstallUpdate(lz, ldir) == UPDATE_RESULT.UPDATE_FAIL)
                                ShowUpdateDialog.Invoke("本地更新包安装失败", "更新失败", false);
                        });
                        localUpdateThread.IsBackground = true;
                        localUpdateThread.Start();
                    }
                    return UPDATE_RESULT.UPDATE_DONT_NEED;
                }
            }

            String domain = getDomainName();
            string serverVersion = checkLatestVer();
            // An update is offered only when the server answer is non-empty and compares strictly
            // greater than the current version. An equal or unparsable answer falls through to the
            // "already latest" message and the cleanup.
            if (domain != null && !domain.Trim().Equals("") && !string.IsNullOrEmpty(serverVersion) &&
                    CompareVersion(serverVersion, getMainVerStr()) > 0)
            {
                if (silent)
                {
                    // 静默检查：发现新版本也不打扰用户，直接返回
                    return UPDATE_RESULT.UPDATE_DONT_NEED;
                }
                // 非静默 → 弹窗确认
                string dir = AppDomain.CurrentDomain.BaseDirectory;

                // The zip name follows the channel, so std and wps packages never share a file in
                // the program directory.
                string updateZip = Path.Combine(dir, this.GetUpdateZipName());
                string updateDir = Path.Combine(dir, "update_temp");
                // 下载前清理上次可能留下的旧包
                try { File.Delete(updateZip); } catch { }

                // The stale zip is deleted before this question, so it is gone even if the user
                // declines. On Yes, the download and install run on a background thread and this
                // method returns at once.
                if (ShowUpdateDialog.Invoke($"发现新版本 v{serverVersion}\n当前版本 v{getMainVerStr()}\n要安装更新吗？", "自动更新", true) == DialogResult.Yes)
                {
                    Thread updateThread = new Thread(() =>
                    {
                        try
                        {
                            // The server file name uses the same channel zip name as the local
                            // target path.
                            bool ok = CommonHelper.downloadFile("https://" + domain + "/GetFile.php?name=" + GetUpdateZipName(), updateZip);
                            if (ok)
                            {
                                // InstallUpdate returns only on failure; on success the process
                                // ends inside it.
                                if (InstallUpdate(updateZip, updateDir) == UPDATE_RESULT.UPDATE_FAIL)
                                {
                                    Log.getInstance().record("更新安装失败 zip=" + updateZip, Log.LEVEL.ERROR);
                                    ShowUpdateDialog.Invoke("更新失败，请前往官网手动下载最新版", "更新失败", false);
                                }
                                // 成功路径：进程由 InstallUpdate 内的 Environment.Exit(0) 终结，此处不执行
                            }
                            else
                            {
                                ShowUpdateDialog.Invoke("下载更新失败，请检查网络连接\n或前往官网手动下载", "更新失败", false);
                                // A failed download may leave a partial file, so it is removed
                                // before the next attempt.
                                try { File.Delete(updateZip); } catch { }
                            }
                        }
                        catch (Exception e)
                        {
                            // Exceptions from the download or install are only logged, and no
                            // dialog is shown for them.
                            Log.getInstance().record("更新过程异常：" + e, Log.LEVEL.ERROR);
                            try { File.Delete(updateZip); } catch { }
                        }
                    });
                    updateThread.IsBackground = true;
                    updateThread.Start();
                }
                return UPDATE_RESULT.UPDATE_DONT_NEED;
            }

            // 已是最新版本 —— 仅非静默检查时提示
            if (!silent)
            {
                ShowUpdateDialog.Invoke("已经是最新版本 v" + getMainVerStr(), "检查更新", false);
            }
            // 兜底清理：清除可能存在的过时缓存（更新包/临时目录），防止残留
            try
            {
                // Runs after both the silent and the interactive "no newer version" paths. A
                // locked file or folder is ignored and left for the next check.
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                File.Delete(Path.Combine(dir, this.GetUpdateZipName()));
                string tmpDir = Path.Combine(dir, "update_temp");
                if (Directory.Exists(tmpDir)) Directory.Delete(tmpDir, true);
            }
            catch { }
            return UPDATE_RESULT.UPDATE_DONT_NEED;
        }

        /// <summary>读取更新包里 elmetec_main.txt 声明的主程序文件名。
        /// 返回 null=没有清单（调用方走旧的猜测逻辑）；
        /// 返回 ""=清单中没有可用的主程序或读取失败。</summary>
        private static string ReadDeclaredExe(string updateDir)
        {
            // Returns one of three outcomes for ResolveTargetExe. Null means there is no manifest.
            // "" means the manifest gives no usable exe, or reading it failed. Otherwise it
            // returns a bare file name that exists at the top of updateDir.
            try
            {
                string manifest = Path.Combine(updateDir, MainExeManifest);
                if (!File.Exists(manifest)) return null;   // 旧版更新包：没有清单，走旧逻辑

                foreach (string raw in File.ReadAllLines(manifest, Encoding.UTF8))
                {
                    string line = raw.Trim();
                    // Blank lines and lines starting with # or ; are comments.
                    if (line.Length == 0 || line[0] == '#' || line[0] == ';') continue;
                    int eq = line.IndexOf('=');
                    // Skips lines with no '=' and lines that start with '=', such as "=App.exe".
                    if (eq <= 0) continue;
                    if (!line.Substring(0, eq).Trim().Equals("exe", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Example: exe = "App.exe" yields App.exe once the surrounding spaces and
                    // quotes are removed.
                    string exe = line.Substring(eq + 1).Trim().Trim('"');
                    if (exe.Length == 0) return "";                                        // 显式空 = 无主程序
                    // A separator would point outside the package root, where the batch copy does
                    // not put it.
                    if (exe.IndexOf('\\') >= 0 || exe.IndexOf('/') >= 0) return "";        // 不允许带路径
                    if (!File.Exists(Path.Combine(updateDir, exe))) return "";             // 文件不在包里
                    // The first exe line decides; any later exe lines are never read.
                    return exe;
                }
                return "";   // 清单里没有 exe 行 = 无主程序
            }
            catch
            {
                return "";  // 读取失败按"完全无法判断"处理——调用方会中止，避免盲拷
            }
        }

        /// <summary>确定本次更新里要启动的主程序文件名（相对 updateDir）。
        ///
        /// 优先级：
        ///   1. elmetec_main.txt 显式声明
        ///   2. 没有清单的旧更新包：根目录恰有一个非自身的 exe → 用它；
        ///      没有其他 exe 且包内含有当前进程同名 exe → 用当前进程 exe。
        /// 返回 null = 无法判定，调用方必须中止，绝不盲拷。</summary>
        private static string ResolveTargetExe(string updateDir, string selfName)
        {
            // A manifest answer, even a negative one, overrides the fallback below.
            string declared = ReadDeclaredExe(updateDir);
            if (declared == "") return null;          // 清单明确说包内没有主程序
            if (declared != null) return declared;    // 清单给了文件名

            // ---- 旧 Update：仅看更新包根目录 ----
            var rootExes = new System.Collections.Generic.List<string>();
            // Only top-level .exe files count, and the running exe's own name is left out.
            // Example: a package with App.exe (self) and New.exe gives New.exe; one with only
            // App.exe gives App.exe; one with A.exe and B.exe gives null.
            foreach (string f in Directory.GetFiles(updateDir, "*", SearchOption.TopDirectoryOnly))
            {
                if (!Path.GetExtension(f).Equals(".exe", StringComparison.OrdinalIgnoreCase)) continue;
                string name = Path.GetFileName(f);
                if (name.Equals(selfName, StringComparison.OrdinalIgnoreCase)) continue;
                rootExes.Add(name);
            }
            if (rootExes.Count == 1) return rootExes[0];      // 主程序换了名
            if (rootExes.Count == 0 && File.Exists(Path.Combine(updateDir, selfName)))
                return selfName;                              // 包内是本进程同名可执行文件
            return null;   // 多个 exe，或一个都没有 → 调用方中止
        }

        /// <summary>
        /// Must run off the UI thread. It either returns UPDATE_FAIL after cleaning up, or starts
        /// the batch script and ends the process.
        /// </summary>
        private UPDATE_RESULT InstallUpdate(string updateZip, string updateDir)
        {
            // BaseDirectory ends with a separator, so the StartsWith test below matches only zips
            // inside the program folder; a debug zip elsewhere is kept.
            string dir = AppDomain.CurrentDomain.BaseDirectory;

            // 只有位于程序目录下的更新包（本程序自己下载的）才自动清理，其他位置的包原样保留
            bool deleteZipAfter = updateZip != null &&
                updateZip.StartsWith(dir, StringComparison.OrdinalIgnoreCase);

            try
            {
                // ---- 1. 解压到临时目录 ----
                if (Directory.Exists(updateDir))
                {
                    // Removes an earlier extraction so ExtractToDirectory does not fail on files
                    // that already exist.
                    Directory.Delete(updateDir, true);
                }

                System.IO.Compression.ZipFile.ExtractToDirectory(updateZip, updateDir);

                // ---- 2. 确定"本次更新要启动的主程序"(先于一切文件操作决定，决定权在包) ----
                string exeDir = dir.TrimEnd('\\');             // 当前进程所在目录
                string selfName = Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);
                // The target is decided before any file is replaced. A null result aborts with the
                // program folder untouched.
                string targetExe = ResolveTargetExe(updateDir, selfName);
                if (targetExe == null)
                {
                    Log.getInstance().record("更新中止：无法确定更新包内的主程序 self=" + selfName, Log.LEVEL.ERROR);
                    try { Directory.Delete(updateDir, true); } catch { }
                    return UPDATE_RESULT.UPDATE_FAIL;
                }
                string exeSrc = Path.Combine(updateDir, targetExe);
                string exeDest = Path.Combine(exeDir, targetExe);   // 主程序落在当前程序目录
                string selfPath = Path.Combine(exeDir, selfName);   // 当前程序，覆盖前留底为 .bak
                // The script lives in the temp folder with a fixed name, so it is not inside the
                // program folder that xcopy overwrites.
                string bat = Path.Combine(Path.GetTempPath(), "_elmetec_updater.bat");

                // ---- 3. 生成可自启动的覆盖脚本（.bat） ----
                // 主进程在 Environment.Exit 后退出，bat 等待后把临时目录下文件全部用 xcopy 覆盖回程序目录
                string resultLog = Path.Combine(exeDir, "update_result.txt");   // 记录覆盖结果
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("@echo off");
                sb.AppendLine("setlocal");
                sb.AppendLine("title 正在更新");
                // 覆盖前先把当前程序留底为 .bak，万一用户想事后回退
                sb.AppendLine("if exist \"" + selfPath + "\" copy /Y \"" + selfPath + "\" \"" + (selfPath + ".bak") + "\" >nul 2>nul");
                // The wait gives this process time to exit after Environment.Exit so its exe is no
                // longer locked.
                sb.AppendLine("timeout /t 2 /nobreak >nul");

                // 重试覆盖：最多 6 次，每次间隔 2 秒
                sb.AppendLine("set TRIES=0");
                // There are six xcopy attempts in total. TRIES counts failures 1 to 6, with a
                // 2-second wait after each of the first five, and the sixth failure jumps to
                // failed.
                sb.AppendLine(":retry");
                // /E copies subfolders, including empty ones, and /Y overwrites without asking;
                // errorlevel 0 means everything copied.
                sb.AppendLine("xcopy /Y /E /Q \"" + updateDir + "\\*\" \"" + exeDir + "\\\" >nul");
                sb.AppendLine("if not errorlevel 1 goto updated");
                sb.AppendLine("set /a TRIES+=1");
                sb.AppendLine("if %TRIES% GEQ 6 goto failed");
                sb.AppendLine("timeout /t 2 /nobreak >nul");
                sb.AppendLine("goto retry");

                sb.AppendLine(":updated");
                // The extracted files are removed only after a successful copy.
                sb.AppendLine("rd /S /Q \"" + updateDir + "\" 2>nul");
                if (deleteZipAfter)
                {
                    sb.AppendLine("del /F /Q \"" + updateZip + "\" 2>nul");
                }
                // 把覆盖结果追加写进 update_result.txt，成功/失败都记
                sb.AppendLine(">> \"" + resultLog + "\" echo %DATE% %TIME% UPDATE_OK");
                // exeDest can differ from the running exe's name when the package renames the main
                // program.
                sb.AppendLine("start \"\" \"" + exeDest + "\"");
                // %~f0 is the script's own full path, so the script deletes itself.
                sb.AppendLine("del /F /Q \"%~f0\"");
                sb.AppendLine("exit /b");

                // 失败：记录结果并提示用户，随后仍尝试启动主程序
                sb.AppendLine(":failed");
                sb.AppendLine(">> \"" + resultLog + "\" echo %DATE% %TIME% UPDATE_FAILED");
                sb.AppendLine("echo 更新未完成：文件可能被占用或没有写入权限。");
                sb.AppendLine("echo 请关闭本窗口后到官网重新下载安装包。");
                sb.AppendLine("timeout /t 30 /nobreak");
                // Starts the program only if it exists, since a failed copy of a renamed exe
                // leaves nothing to start.
                sb.AppendLine("if exist \"" + exeDest + "\" start \"\" \"" + exeDest + "\"");
                sb.AppendLine("del /F /Q \"%~f0\"");
                sb.AppendLine("exit /b");

                // Encoding.Default writes in the system ANSI code page, which cmd uses to read the
                // non-ASCII title and messages.
                File.WriteAllText(bat, sb.ToString(), Encoding.Default);

                // ---- 4. 退出前先拉起批处理覆盖文件并重启 ----
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = bat;
                startInfo.UseShellExecute = true;
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.WorkingDirectory = exeDir;
                // The script must be running before the exit below, because nothing in this
                // process runs afterwards.
                Process.Start(startInfo);

                // 主进程退出，由 .bat 完成 文件覆盖 + 重启
                Environment.Exit(0);
                return UPDATE_RESULT.UPDATE_SUCC;
            }
            catch (Exception e)
            {
                // The zip is deleted only when this program downloaded it, and the temp folder is
                // removed in every case.
                Log.getInstance().record("更新安装异常：" + e, Log.LEVEL.ERROR);
                if (deleteZipAfter)
                {
                    try { File.Delete(updateZip); } catch { }
                }
                try { Directory.Delete(updateDir, true); } catch { }
                return UPDATE_RESULT.UPDATE_FAIL;
            }
        }
    }
}
