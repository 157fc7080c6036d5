using System;
using System.IO;

namespace CastleBattle
{
    // Everything the launcher needs before it has reached the game. The two
    // defaults below are the whole of the launcher's knowledge of the world:
    // the exe only has to know where the updater lives and where to keep its
    // cache. Everything else arrives as a hash-checked file.
    internal sealed class Options
    {
        public string Origin = "https://play.example";
        public string Data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CastleBattle");
        public bool Portable;
        public string Pass = "";
        public string Sandbox;
        public int DebugPort;
        public bool Uninstall;
        public bool Updated;

        public static Options Parse(string[] args)
        {
            var o = new Options();
            foreach (string raw in args)
            {
                string key = raw, val = "";
                int eq = raw.IndexOf('=');
                // Splits at the first '=', so a value may itself contain '='. An argument starting
                // with '=' is taken whole as a key and matches nothing.
                if (eq > 0) { key = raw.Substring(0, eq); val = raw.Substring(eq + 1); }
                // Keys match without case. Unknown keys are ignored, and a repeated key overrides
                // the earlier one.
                switch (key.ToLowerInvariant())
                {
                    case "--origin":
                        o.Origin = val.TrimEnd('/');
                        o.Portable = true;
                        o.Carry(key, o.Origin);
                        break;
                    // A path option without a value is ignored, like an unknown key.
                    case "--data" when val.Length > 0:
                        o.Data = Path.GetFullPath(val);
                        o.Portable = true;
                        break;
                    // A sandbox is a complete profile of its own, kept under one
                    // folder the caller can throw away.
                    case "--sandbox" when val.Length > 0:
                        o.Sandbox = Path.GetFullPath(val);
                        o.Carry(key, o.Sandbox);
                        break;
                    case "--portable": o.Portable = true; break;
                    case "--debug-port":
                        // A bad or missing number leaves the port at 0.
                        int.TryParse(val, out o.DebugPort);
                        o.Carry(key, val);
                        break;
                    case "--uninstall": o.Uninstall = true; break;
                    case "--updated": o.Updated = true; break;
                }
            }
            // This runs after the loop, so the sandbox wins whatever the argument order. Data is
            // rebuilt under it and the run stops being portable, which means it installs into the
            // sandbox.
            if (o.Sandbox != null)
            {
                o.Data = Path.Combine(o.Sandbox, "data");
                o.Portable = false;
            }
            return o;
        }

        // The exe rebuilds its own command line toward CastleBattle.exe, so an
        // installing instance has to forward what it was given or the copy in
        // LocalAppData comes up pointed at nothing.
        private void Carry(string k, string v) { Pass += " \"" + k + "=" + v + "\""; }
    }
}
