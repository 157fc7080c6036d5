/*
 * Installs the launcher for the current user by copying the running exe into a Programs folder
 * under local app data, or under a sandbox folder, then adding Start-menu and desktop links and an
 * uninstall entry under the current user's registry. Use has to run first, because Dir, Exe and
 * the skipping of links and registry writes all depend on the sandbox field it sets. Installed
 * compares the running image with Exe, and Setup copies and registers. Swap and Tidy replace the
 * running exe and clear its leftovers. Remove undoes the links and registry entry, then starts a
 * delayed cmd helper that deletes the folders.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CastleBattle
{
    // Per-user install: lives under LocalAppData, with Start-menu and desktop
    // links and an Apps & Features entry that can uninstall itself.
    internal static class Install
    {
        /// <summary>
        /// Register creates this key, Sized updates it, and Remove deletes the whole tree.
        /// </summary>
        private const string Key = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\CastleBattle";

        // A sandboxed run points this at a scratch folder so it never touches
        // the real install of the account.
        private static string sandbox;

        /// <summary>
        /// With a sandbox of D:\s, Dir becomes D:\s\Programs\CastleBattle instead of a folder in
        /// the account's local app data.
        /// </summary>
        private static string Local
        {
            get { return sandbox ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); }
        }

        public static string Dir { get { return Path.Combine(Local, "Programs", "CastleBattle"); } }

        public static void Use(Options opt) { sandbox = opt.Sandbox; }
        public static string Exe { get { return Path.Combine(Dir, "CastleBattle.exe"); } }
        private static string Here { get { return Path.GetFullPath(Application.ExecutablePath); } }
        private static string StartLink { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Castle Battle.lnk"); } }
        private static string DeskLink { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Castle Battle.lnk"); } }

        public static bool Installed
        {
            // True only when the full path of the running image matches Exe, ignoring case, so a
            // copy started from a download folder reads false and Main calls Setup.
            get { return string.Equals(Here, Path.GetFullPath(Exe), StringComparison.OrdinalIgnoreCase); }
        }

        // First run from anywhere else: drop a copy, link it, register it, go
        // there. The user should never have to find a folder to finish install.
        public static bool Setup()
        {
            try
            {
                Directory.CreateDirectory(Dir);
                // Overwrite is on so a rerun replaces an older copy. On failure nothing is linked
                // or registered, and the caller keeps running from its current location.
                File.Copy(Here, Exe, true);
            }
            catch (Exception ex)
            {
                Log.Write("install copy failed: " + ex.Message);
                return false;
            }
            // The links go to the account's real Start menu and desktop, which the sandbox does
            // not redirect, so a sandboxed run skips them.
            if (sandbox == null) { Shortcut(StartLink); Shortcut(DeskLink); }
            Register();
            Log.Write("installed to " + Exe);
            return true;
        }

        public static void Register()
        {
            if (sandbox != null) return;
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Key))
                {
                    k.SetValue("DisplayName", "Castle Battle");
                    k.SetValue("DisplayVersion", Brand.Version);
                    k.SetValue("DisplayIcon", Exe + ",0");
                    k.SetValue("Publisher", "play.example");
                    k.SetValue("URLInfoAbout", "https://play.example/");
                    k.SetValue("HelpLink", "https://play.example/faq/");
                    k.SetValue("InstallLocation", Dir);
                    // Exe is quoted because the path may contain spaces, and the --uninstall
                    // option routes the run into Remove.
                    k.SetValue("UninstallString", "\"" + Exe + "\" --uninstall");
                    // A value of 1 for NoModify and NoRepair hides those buttons, which leaves
                    // only uninstall.
                    k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                }
            }
            catch (Exception ex) { Log.Write("register failed: " + ex.Message); }
        }

        public static void Sized(long bytes)
        {
            if (sandbox != null) return;
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Key, true))
                {
                    if (k != null)
                        k.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, bytes / 1024 + 2048), RegistryValueKind.DWord);
                }
            }
            catch (Exception ex) { Log.Write("size failed: " + ex.Message); }
        }

        // Late-bound so no project reference is needed for a six-line job.
        private static void Shortcut(string lnk)
        {
            try
            {
                // Any failure here, including a missing ProgID, is only logged, so a missing link
                // never stops the install.
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                dynamic sh = Activator.CreateInstance(t);
                dynamic sc = sh.CreateShortcut(lnk);
                sc.TargetPath = Exe;
                sc.WorkingDirectory = Dir;
                sc.IconLocation = Exe + ",0";
                sc.Description = "Castle Battle";
                sc.Save();
                // The COM objects are released explicitly rather than left to finalization.
                Marshal.FinalReleaseComObject(sc);
                Marshal.FinalReleaseComObject(sh);
            }
            catch (Exception ex) { Log.Write("shortcut " + lnk + ": " + ex.Message); }
        }

        // Replace this very file, which Windows allows only by moving the
        // running image aside first. The old one is reclaimed on next start.
        public static void Swap(string fresh)
        {
            string bak = Exe + ".old";
            // A backup left over from an earlier swap is removed first, so the move below does not
            // fail on an existing target.
            if (File.Exists(bak)) File.Delete(bak);
            File.Move(Exe, bak);
            // If the fresh file cannot be moved in, the running image is moved back and the
            // exception rethrown, so Exe is never left missing.
            try { File.Move(fresh, Exe); }
            catch { File.Move(bak, Exe); throw; }
        }

        public static void Tidy()
        {
            // Clears the .old file left by Swap and any .new file. A file that is still locked is
            // left for a later start.
            foreach (string p in new[] { Exe + ".old", Exe + ".new" })
            {
                try { if (File.Exists(p)) File.Delete(p); }
                catch (IOException) { /* still running */ }
                catch (UnauthorizedAccessException) { }
            }
        }

        public static int Remove(Options opt)
        {
            // Declining returns 1 and removes nothing.
            if (
                MessageBox.Show(
                    "Remove Castle Battle and the game files it downloaded?\n\n" +
                    "Your account, rank and armies are kept on play.example.",
                    "Castle Battle", MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question
                ) != DialogResult.Yes
            )
                return 1;

            if (sandbox == null)
            {
                foreach (string lnk in new[] { StartLink, DeskLink })
                {
                    // Each link failure is logged and skipped, so one bad link does not stop the
                    // rest of the removal.
                    try { if (File.Exists(lnk)) File.Delete(lnk); }
                    catch (Exception ex) { Log.Write("unlink " + ex.Message); }
                }
                // Passing false means a key that is already gone is not treated as an error.
                try { Registry.CurrentUser.DeleteSubKeyTree(Key, false); }
                catch (Exception ex) { Log.Write("unregister " + ex.Message); }
            }

            // The exe is running, so it deletes itself from a helper that waits
            // long enough for this process and log to let go.
            string cmd = "/c ping -n 3 127.0.0.1 >nul";
            // ping -n 3 waits about two seconds before the deletes run. The data folder is removed
            // only when it is an absolute path that holds launcher.log. Dir is removed only when
            // this process is the installed copy.
            if (Path.IsPathRooted(opt.Data) && File.Exists(Path.Combine(opt.Data, "launcher.log")))
                cmd += " & rmdir /s /q \"" + opt.Data + "\"";
            if (Installed) cmd += " & rmdir /s /q \"" + Dir + "\"";
            // The helper starts hidden, and Remove returns 0 without waiting for it.
            Process.Start(new ProcessStartInfo("cmd.exe", cmd) { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden });
            return 0;
        }
    }
}
