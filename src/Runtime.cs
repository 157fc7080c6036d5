/*
 * Extracts the embedded WebView2 core assembly and the loader for this architecture into
 * data\bin\<WebView2 folder>, then serves the core assembly from there when resolution fails.
 * Unpack sets Bin, and Resolve returns null until it has.
 */
using System;
using System.IO;
using System.Reflection;

namespace CastleBattle
{
    // Carries the WebView2 wrapper and native loader as resources and unpacks
    // them into a versioned folder, so the launcher ships as a single file.
    internal static class Runtime
    {
        public static string Bin;

        public static void Unpack(string data)
        {
            Bin = Path.Combine(data, "bin", Brand.WebView2);
            Directory.CreateDirectory(Bin);
            Write("Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.Core.dll");
            Write("WebView2Loader." + Arch() + ".dll", "WebView2Loader.dll");
        }

        private static string Arch()
        {
            // An unset or unrecognized architecture falls back to x64.
            string a = (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") ?? "").ToUpperInvariant();
            if (a == "ARM64") return "arm64";
            if (a == "X86") return "x86";
            return "x64";
        }

        private static void Write(string resource, string name)
        {
            string dst = Path.Combine(Bin, name);
            using (Stream src = typeof(Runtime).Assembly.GetManifestResourceStream("CastleBattle." + resource))
            {
                if (src == null) throw new InvalidOperationException("missing resource " + resource);
                // An existing file of equal length is reused without being rewritten.
                if (File.Exists(dst) && new FileInfo(dst).Length == src.Length) return;
                // Copying to a temp file and then moving it means a partial copy never sits under
                // the final name.
                string tmp = dst + ".tmp";
                using (FileStream o = File.Create(tmp)) src.CopyTo(o);
                if (File.Exists(dst)) File.Delete(dst);
                File.Move(tmp, dst);
            }
        }

        public static Assembly Resolve(object sender, ResolveEventArgs e)
        {
            // Any other assembly name gets null, so normal resolution continues for it.
            if (Bin == null || !e.Name.StartsWith("Microsoft.Web.WebView2.Core", StringComparison.OrdinalIgnoreCase)) return null;
            return Assembly.LoadFrom(Path.Combine(Bin, "Microsoft.Web.WebView2.Core.dll"));
        }
    }
}
