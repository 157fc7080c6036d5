/*
 * Parses a format-1 JSON manifest into file entries keyed by relative path, plus optional launcher
 * fields, and Safe screens each path before it becomes a key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace CastleBattle
{
    internal sealed class Entry
    {
        public string Path;
        public string Hash;
        public long Size;
    }

    // A part that has been checked, kept as a file rather than gone.
    internal sealed class Held
    {
        public string Hash;
        public long Size;
        public long Ticks;
    }

    internal sealed class Manifest
    {
        public string Build = "";
        public long Size;
        public Dictionary<string, Entry> Files = new Dictionary<string, Entry>(StringComparer.Ordinal);
        public int LauncherBuild;
        public string LauncherPath;
        public string LauncherSha;
        public long LauncherSize;

        public static Manifest Parse(string text)
        {
            var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            var top = ser.DeserializeObject(text) as Dictionary<string, object>;
            // Returns null for anything other than a JSON object whose format is 1. A missing
            // build, size or files key throws instead.
            if (top == null || !top.ContainsKey("format") || Convert.ToInt32(top["format"]) != 1) return null;
            var m = new Manifest { Build = Convert.ToString(top["build"]), Size = Convert.ToInt64(top["size"]) };
            foreach (object o in (object[])top["files"])
            {
                // Each file is a JSON array of [path, hash, size]. Rejected paths are dropped
                // silently, and for a duplicate path the later entry wins.
                var t = (object[])o;
                var e = new Entry { Path = (string)t[0], Hash = (string)t[1], Size = Convert.ToInt64(t[2]) };
                if (Safe(e.Path)) m.Files[e.Path] = e;
            }
            var lc = top.ContainsKey("launcher") ? top["launcher"] as Dictionary<string, object> : null;
            if (lc != null)
            {
                m.LauncherBuild = Convert.ToInt32(lc["build"]);
                m.LauncherPath = (string)lc["path"];
                // The launcher hash is stored in lowercase.
                m.LauncherSha = ((string)lc["sha256"]).ToLowerInvariant();
                m.LauncherSize = Convert.ToInt64(lc["size"]);
            }
            return m;
        }

        public static bool Safe(string p)
        {
            // Accepts only relative paths that use forward slashes. It rejects an empty path, a
            // leading slash, any backslash or colon, and any empty, "." or ".." segment. For
            // example, "ui/app.js" passes, while "a//b", "../x", "C:x" and "a/./b" fail.
            if (string.IsNullOrEmpty(p) || p[0] == '/' || p.IndexOf('\\') >= 0 || p.IndexOf(':') >= 0) return false;
            foreach (string seg in p.Split('/')) if (seg == "" || seg == "." || seg == "..") return false;
            return true;
        }
    }
}
