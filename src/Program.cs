/*
 * Parses the options, points Install at any sandbox, hooks assembly resolution, opens the log and
 * sets TLS. It then takes a per-session mutex so that only one launcher runs at a time. The first
 * instance either uninstalls, installs itself and relaunches from the installed copy, or unpacks
 * the WebView2 runtime and runs the game window. The resolver and Unpack must both come before
 * Play.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;

namespace CastleBattle
{
    internal static class Program
    {
        private static Mutex one;

        [STAThread]
        private static int Main(string[] args)
        {
            Options opt = Options.Parse(args);
            Install.Use(opt);
            AppDomain.CurrentDomain.AssemblyResolve += Runtime.Resolve;
            Directory.CreateDirectory(opt.Data);
            Log.Open(opt.Data);
            Log.Write("start " + Brand.Version + " " + string.Join(" ", args));

            // The Tls13 value can throw NotSupportedException on older runtimes, in which case
            // only TLS 1.2 is used.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; }
            catch (NotSupportedException) { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
            ServicePointManager.DefaultConnectionLimit = 12;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // The post-update relaunch can land while we are still winding
            // down, so give it a few seconds before deciding.
            one = new Mutex(false, "Local\\CastleBattleLauncher");
            bool first;
            // Normally this wait returns at once. After an update it waits up to 15 seconds for
            // the old instance to release. An abandoned mutex still grants ownership, so that case
            // counts as first.
            try { first = one.WaitOne(opt.Updated ? 15000 : 0); }
            catch (AbandonedMutexException) { first = true; }
            if (!first)
            {
                // A second instance refuses to uninstall. Otherwise it hands focus to the running
                // window and exits 0.
                if (opt.Uninstall) { MessageBox.Show("Close Castle Battle first, then remove it.", "Castle Battle"); return 1; }
                Native.BringForward();
                return 0;
            }

            try
            {
                if (opt.Uninstall) return Install.Remove(opt);
                Install.Tidy();
                if (!opt.Portable && !Install.Installed)
                {
                    if (Install.Setup())
                    {
                        // The mutex is released before the installed copy starts, so that copy's
                        // immediate WaitOne succeeds. Pass forwards --origin, --sandbox and
                        // --debug-port to it.
                        Release();
                        Process.Start(new ProcessStartInfo(Install.Exe, opt.Pass.Trim()) { UseShellExecute = false, WorkingDirectory = Install.Dir });
                        return 0;
                    }
                    // If the install itself fails we still run, just from where
                    // we are.
                }
                else if (!opt.Portable && opt.Updated)
                    Install.Register();
                Runtime.Unpack(opt.Data);
                Play(opt);
                return 0;
            }
            catch (Exception ex)
            {
                Log.Write("fatal " + ex);
                MessageBox.Show("Castle Battle could not start.\n\n" + ex.Message, "Castle Battle", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
            finally { Release(); }
        }

        // Kept out of line so the game window, and with it WebView2, is only
        // loaded after the resolver is hooked and the runtime is unpacked.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Play(Options opt) { Application.Run(new GameWindow(opt)); }

        /// <summary>
        /// Setting one to null makes a second call a no-op, which matters because the install path
        /// releases the mutex before the finally block does.
        /// </summary>
        public static void Release()
        {
            if (one == null) return;
            try { one.ReleaseMutex(); } catch (ApplicationException) { }
            one = null;
        }
    }
}
