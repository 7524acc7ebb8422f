/*
 * Starts the application by setting up visual styles and an update check against the assembly
 * version, then runs the main window. The log is shut down once that window closes.
 */
using System;
using System.Windows.Forms;
using CommonTools;

namespace WordCount
{
    static class Program
    {
        /// <summary>
        /// 程序入口：检查更新，打开主窗口，退出时关闭日志
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            UpdateManager.getInstance().init(typeof(Program).Assembly.GetName().Version.ToString());//产品版本带提交号，比较版本用程序集版本
            UpdateManager.getInstance().runUpdateCheck();
            Application.Run(new MainForm());
            // Application.Run blocks until the main window closes, so the log is shut down only
            // after all window activity ends.
            Log.getInstance().shutdown();
        }
    }
}
