/*
 * Runs the stub HTTP server as a child process for tests that need a server. The constructor binds
 * a loopback listener to port 0 to get a free port and releases it, then starts mono on the newest
 * Server.exe built under stubs/Server/bin. It polls until the server answers HTTP and only then
 * points [debug] serverBase in the ini at it. Stop kills the process but leaves serverBase set,
 * while Dispose stops it and clears serverBase; a second Dispose call does nothing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using WordCount.Tools;

namespace WordCount.Tests
{
    /// <summary>
    /// 在空闲端口上用 mono 启动编译好的替身服务器（stubs/Server），等它应答后把测试的 WordCount.ini 的
    /// [debug] serverBase 指向它；Dispose 时停掉并清空 serverBase。
    /// </summary>
    public sealed class StandInServer : IDisposable
    {
        /// <summary>
        /// Null until Process.Start succeeds, which Stop checks for.
        /// </summary>
        private readonly Process process;
        /// <summary>
        /// Makes Dispose run only once.
        /// </summary>
        private bool disposed;

        public int Port { get; }

        /// <param name="dataDir">服务器的数据目录（版本文件、公告、updates/），默认用它自己的目录</param>
        public StandInServer(string dataDir = null)
        {
            // Any failure after the process starts kills it before rethrowing, so no server is
            // left running behind a failed constructor.
            try
            {
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + ExePath() + "\" " + Port + (dataDir == null ? "" : " \"" + dataDir + "\""))
                {
                    UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
                };
                process = Process.Start(psi);
                // Reading stdout and stderr asynchronously keeps the redirected pipes drained, so
                // a server that writes a lot does not block on a full pipe.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                WaitUntilUp();
                // Set only after the server answers, so no code reads a serverBase that is not yet
                // listening.
                IniHelper.SetValue("debug", "serverBase", "http://127.0.0.1:" + Port);
            }
            catch
            {
                Stop();
                throw;
            }
        }

        private static string ExePath()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "WordCount.sln"))) dir = Path.GetDirectoryName(dir.TrimEnd('/', '\\'));
            // Several builds, such as Debug and Release, may exist; the most recently written
            // Server.exe wins, and First throws if none was built.
            return Directory.GetFiles(Path.Combine(dir, "stubs", "Server", "bin"), "Server.exe", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc).First();
        }

        //任何 HTTP 应答（包括 404）都说明它已在监听
        private void WaitUntilUp()
        {
            // At most 100 tries 100 ms apart, so about 10 seconds before giving up.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    WebRequest.Create("http://127.0.0.1:" + Port + "/").GetResponse().Close();
                    return;
                }
                catch (WebException e) when (e.Response != null)
                {
                    return;
                }
                catch (WebException)
                {
                    // No response at all means the connection failed; if the process has already
                    // exited, waiting longer cannot help.
                    if (process.HasExited) break;
                    Thread.Sleep(100);
                }
            }
            throw new InvalidOperationException("替身服务器没有启动");
        }

        /// <summary>停掉服务器，serverBase 仍指向它（之后的请求连不上）。</summary>
        public void Stop()
        {
            if (process != null && !process.HasExited)
            {
                process.Kill();
                // Waits up to 5 seconds for the killed process to exit.
                process.WaitForExit(5000);
            }
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            Stop();
            IniHelper.SetValue("debug", "serverBase", "");
        }
    }
}
