/*
 * Appends UTC-timestamped lines to launcher.log in the data folder. Open must run first, because
 * Write does nothing while file is null. Open deletes a log larger than 512 KB. Write serializes
 * callers with a lock and swallows IO and access errors, so logging cannot fail the caller.
 */
using System;
using System.IO;
using System.Text;

namespace CastleBattle
{
    // Small enough to eyeball, far cheaper to ask a player for than a debugger.
    internal static class Log
    {
        private static string file;
        private static readonly object gate = new object();

        public static void Open(string data)
        {
            file = Path.Combine(data, "launcher.log");
            try { if (File.Exists(file) && new FileInfo(file).Length > 512 * 1024) File.Delete(file); }
            catch (IOException) { }
        }

        public static void Write(string line)
        {
            if (file == null) return;
            lock (gate)
            {
                try { File.AppendAllText(file, DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + "\r\n", Encoding.UTF8); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }
}
