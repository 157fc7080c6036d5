using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CastleBattle
{
    // The version gate. It asks once per start which build is the newest,
    // keeps what is already here while anything else arrives, and replaces
    // one whole file or none of it.
    internal sealed class Updater
    {
        private const int Lanes = 6;
        private readonly Options opt;
        private readonly string root;
        private readonly string index;
        private readonly HttpClient http;
        private readonly object gate = new object();
        private readonly object writing = new object();
        private int saving;
        private Dictionary<string, Held> have = new Dictionary<string, Held>(StringComparer.Ordinal);
        private Dictionary<string, Entry> want;   // null: no list, hold everything
        private bool trustHeld;                   // offline: what is held plays
        private CancellationTokenSource cts;
        private Task running;
        private long got;
        private int files, refused;
        private DateTime saved = DateTime.UtcNow;

        public event Action Changed;

        public Phase Phase;
        public string Build = "";
        public long Got { get { return Interlocked.Read(ref got); } }
        public long Need;
        public int Of;
        public int Files { get { return files; } }
        public bool Restart;
        public bool Holds { get { lock (gate) return have.Count > 0; } }

        public Updater(Options opt)
        {
            this.opt = opt;
            // \\?\ makes Windows read a path past 260 characters.
            root = Wide(Path.Combine(opt.Data, "game"));
            index = Path.Combine(opt.Data, "game.index");
            var handler = new HttpClientHandler { AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate };
            http = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(5) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("CastleBattleWindows/" + Brand.Version);
        }

        // May the window read this file from here? Yes, when what is here is
        // what should be: verified at this build, or this build could not be
        // read at all and the last one ran. Otherwise the window fetches it live.
        public bool Serve(string rel, out string file)
        {
            lock (gate)
            {
                Held h;
                if (!have.TryGetValue(rel, out h)) { file = null; return false; }
                if (want != null)
                {
                    Entry e;
                    if (!want.TryGetValue(rel, out e) || e.Hash != h.Hash) { file = null; return false; }
                }
                else if (!trustHeld) { file = null; return false; }   // nothing checked yet
            }
            file = Path.Combine(root, rel.Replace('/', '\\'));
            return true;
        }

        public void Start(bool repair)
        {
            if (running != null && !running.IsCompleted) return;   // still running
            cts = new CancellationTokenSource();
            var token = cts.Token;
            running = Task.Run(() => Run(repair, token));
        }

        // Gives the running update two seconds to stop, then saves the index.
        public void Stop()
        {
            if (cts != null) cts.Cancel();
            try { if (running != null) running.Wait(2000); } catch (AggregateException) { }
            Save();
        }

        private void Set(Phase p)
        {
            Phase = p;
            var c = Changed;
            if (c != null) c();
        }

        private async Task Run(bool repair, CancellationToken ct)
        {
            Interlocked.Exchange(ref got, 0);
            // files and refused are reset with plain writes before any worker starts. After that,
            // workers change them only through Interlocked.
            files = refused = 0;
            Need = 0; Of = 0;
            try
            {
                Set(Phase.Check);
                Load(repair);

                Manifest m = null;
                bool reachable = true;
                try { m = await Read(ct); }
                catch (HttpRequestException e) { reachable = false; Log.Write("manifest unreachable: " + e.Message); }
                catch (TaskCanceledException) { if (ct.IsCancellationRequested) throw; reachable = false; Log.Write("manifest timed out"); }

                if (!reachable)
                {
                    // Offline: nothing here may be overwritten and nothing incomplete
                    // rides in over it, but whatever is verified plays.
                    lock (gate) { want = null; trustHeld = true; }
                    Set(Phase.Offline);
                    return;
                }

                // A 404 or an unparsable manifest means the server answered, so this is not the
                // offline case. want is an empty map, so Serve refuses every file.
                if (m == null)
                {
                    // No usable manifest: nothing held is served and the window
                    // streams everything.
                    lock (gate) { want = new Dictionary<string, Entry>(); trustHeld = false; }
                    Build = "";
                    Set(Phase.Live);
                    return;
                }

                Build = m.Build;
                // Portable or uninstalled copies never replace themselves.
                if (m.LauncherBuild > Brand.Build && !opt.Portable && Install.Installed)
                {
                    // A newer launcher is published; an installed copy replaces itself first.
                    Set(Phase.Self);
                    // Phase is set again so listeners see Restart, which is now true. If the swap
                    // fails, the game update carries on with this launcher.
                    if (await ReplaceSelf(m, ct)) { Restart = true; Set(Phase.Self); return; }
                }
                // want is set before any fetching starts. From then on, only held files whose hash
                // matches this build are served, and stale ones go to the window live.
                lock (gate) { want = m.Files; trustHeld = false; }

                List<Entry> todo;
                lock (gate)
                    todo = m.Files.Values
                        .Where(e => { Held h; return !have.TryGetValue(e.Path, out h) || h.Hash != e.Hash; })
                        .OrderBy(e => Rank(e.Path))
                        .ThenBy(e => e.Path, StringComparer.Ordinal)
                        .ToList();
                Need = todo.Sum(e => e.Size);
                Of = todo.Count;
                Log.Write("build " + m.Build + ": " + todo.Count + " of " + m.Files.Count + " files to fetch (" + Need + " bytes)");

                if (todo.Count > 0)
                {
                    Set(Phase.Fetch);
                    await Fetch(todo, ct);
                }
                Sweep();
                Save();
                Install.Sized(m.Size);
                if (refused > 0) Log.Write(refused + " file(s) refused or unreachable; the window fetches those live");
                Set(Phase.Ready);
            }
            catch (OperationCanceledException)
            {
                Save();
            }
            catch (Exception x)
            {
                Log.Write("update failed: " + x);
                Save();
                Set(Phase.Error);
            }
        }

        private static int Rank(string p)
        {
            // Something on screen within seconds, music soon after.
            if (p.IndexOf('/') < 0) return 0;              // index.html and the other root files
            if (p.StartsWith("js/") || p.StartsWith("css/") || p.StartsWith("shared/")) return 1;
            if (p.StartsWith("audio/")) return 2;
            if (p.StartsWith("img/menu/")) return 3;
            return 4;
        }

        // One worker per lane, each taking the next unclaimed file until none
        // is left.
        private async Task Fetch(List<Entry> todo, CancellationToken ct)
        {
            var queue = new ConcurrentQueue<Entry>(todo);
            var gang = new List<Task>();
            for (int i = 0; i < Lanes; i++) gang.Add(Task.Run(async delegate
            {
                Entry e;
                while (queue.TryDequeue(out e))
                {
                    ct.ThrowIfCancellationRequested();
                    await One(e, ct);
                }
            }));
            await Task.WhenAll(gang);
        }

        private async Task One(Entry e, CancellationToken ct)
        {
            string dest = Path.Combine(root, e.Path.Replace('/', '\\'));
            string part = dest + ".part";
            // index.html is requested as the site root rather than by name; the ?b= query carries
            // the expected hash, so each build's copy has its own URL and a cache cannot return an
            // older body for it.
            string url = opt.Origin + (e.Path == "index.html" ? "/" : "/" + Uri.EscapeUriString(e.Path)) + "?b=" + e.Hash;
            for (int attempt = 1; ; attempt++)
            {
                long n = 0;
                Exception err = null;
                string hash = null;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    using (var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
                    {
                        resp.EnsureSuccessStatusCode();
                        using (var body = await resp.Content.ReadAsStreamAsync())
                        using (var outp = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true))
                        using (var sha = SHA256.Create())
                        {
                            var buf = new byte[65536];
                            int k;
                            while ((k = await body.ReadAsync(buf, 0, buf.Length, ct)) > 0)
                            {
                                sha.TransformBlock(buf, 0, k, null, 0);
                                await outp.WriteAsync(buf, 0, k, ct);
                                n += k;
                                Interlocked.Add(ref got, k);
                                Tick();
                            }
                            sha.TransformFinalBlock(buf, 0, 0);
                            // The manifest names files by the first 16 hex characters (64 bits) of
                            // their SHA-256, so only that much is compared.
                            hash = Hex(sha.Hash).Substring(0, 16);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // HttpClient reports its own timeout as a cancellation too. Only a
                    // cancellation that comes from our token is passed up as a stop.
                    if (ct.IsCancellationRequested) throw;
                    err = new TimeoutException(url);   // per-request timeout, not the stop
                }
                catch (Exception x) { err = x; }

                // A file is committed only when the transfer finished, the first 16 hex characters
                // of its SHA-256 match and the byte count matches the manifest. Any other outcome
                // leaves the .part file behind, and it is deleted below.
                if (err == null && hash == e.Hash && n == e.Size)
                {
                    Commit(part, dest, e);
                    Interlocked.Increment(ref files);
                    Tick();
                    return;
                }
                // The bytes counted for a failed attempt come back off the progress total, so Got
                // only counts bytes that are still going to be kept.
                Interlocked.Add(ref got, -n);
                Quietly(part);
                // A digest or size mismatch is never retried. The server sent a complete answer
                // that is wrong, so fetching it again would probably return the same thing. Only
                // transport errors and timeouts get up to three attempts.
                if (err == null)
                {
                    Log.Write("refused " + e.Path + ": got " + hash + "/" + n + ", want " + e.Hash + "/" + e.Size);
                    Interlocked.Increment(ref refused);
                    Tick();
                    return;
                }
                if (attempt >= 3) { Log.Write("gave up on " + e.Path + ": " + err.Message); Interlocked.Increment(ref refused); Tick(); return; }
                // The wait grows with each attempt: 700 ms after the first failure and 1400 ms
                // after the second. It also ends early when the update is stopped.
                await Task.Delay(700 * attempt, ct);
            }
        }

        // The move into place is held under the lock Serve takes, so the
        // window never reads a file that is moving.
        private void Commit(string part, string dest, Entry e)
        {
            lock (gate)
            {
                if (File.Exists(dest))
                {
                    // The existing file is first renamed to a unique .old name and only then
                    // deleted. Deleting it may fail while another reader holds it, but the rename
                    // frees the name so the new file can move in. Quietly deletes the .old file,
                    // and if that fails now, Sweep or a repair pass removes it later.
                    string old = dest + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".old";
                    File.Move(dest, old);
                    Quietly(old);
                }
                File.Move(part, dest);
                var fi = new FileInfo(dest);
                // Length and write time are read from the file on disk after the move. Load
                // compares these exact values on the next start.
                have[e.Path] = new Held { Hash = e.Hash, Size = fi.Length, Ticks = fi.LastWriteTimeUtc.Ticks };
            }
        }

        private void Tick()
        {
            var c = Changed;
            if (c != null) c();
            // The index is saved at most every four seconds, by one thread at a time.
            if ((DateTime.UtcNow - saved).TotalSeconds > 4 && Interlocked.CompareExchange(ref saving, 1, 0) == 0)
            {
                try { Save(); }
                finally { Interlocked.Exchange(ref saving, 0); }
            }
        }

        private void Load(bool repair)
        {
            var h = new Dictionary<string, Held>(StringComparer.Ordinal);
            if (repair)
            {
                // Verify means hash what is here, not believe the list about
                // it. A file damaged after the list was last trusted reads as
                // stale, so the next fetch pass puts it right.
                if (Directory.Exists(root))
                    foreach (var f in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
                    {
                        var rel = f.Substring(root.Length + 1).Replace('\\', '/');
                        if (rel.EndsWith(".part") || rel.EndsWith(".old")) continue;
                        var fi = new FileInfo(f);
                        // The sharing flags let a file still open elsewhere be hashed instead of
                        // throwing.
                        using (var s = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                        using (var sha = SHA256.Create())
                            h[rel] = new Held { Hash = Hex(sha.ComputeHash(s)).Substring(0, 16), Size = fi.Length, Ticks = fi.LastWriteTimeUtc.Ticks };
                    }
                Log.Write("repair: re-hashed " + h.Count + " files");
            }
            else if (File.Exists(index))
                foreach (var ln in File.ReadAllLines(index, Encoding.UTF8))
                {
                    var t = ln.Split('\t');
                    // Lines with the wrong number of fields, or with a path that Manifest.Safe
                    // rejects, are skipped. A damaged or edited index therefore only causes
                    // refetching and never serves a path outside root.
                    if (t.Length != 4 || !Manifest.Safe(t[3])) continue;
                    long size, ticks;
                    if (!long.TryParse(t[1], out size) || !long.TryParse(t[2], out ticks)) continue;
                    var fi = new FileInfo(Path.Combine(root, t[3].Replace('/', '\\')));
                    // Trust the remembered hash only while the file under it is unchanged.
                    if (fi.Exists && fi.Length == size && fi.LastWriteTimeUtc.Ticks == ticks)
                        h[t[3]] = new Held { Hash = t[0], Size = size, Ticks = ticks };
                }
            // The new map replaces the old one in a single assignment under the lock, so Serve
            // never sees a half-built map.
            lock (gate) have = h;
        }

        public void Save()
        {
            // The list is taken under the lock and written outside it: a
            // long disk write must not hold up the workers committing files,
            // which need this lock too.
            string body;
            lock (gate)
            {
                var sb = new StringBuilder();
                foreach (var kv in have.OrderBy(k => k.Key, StringComparer.Ordinal))
                    sb.Append(kv.Value.Hash).Append('\t').Append(kv.Value.Size).Append('\t').Append(kv.Value.Ticks).Append('\t').Append(kv.Key).Append('\n');
                body = sb.ToString();
                // saved is stamped inside the lock, before the write. Ticks arriving during a slow
                // write therefore do not start a second save.
                saved = DateTime.UtcNow;
            }
            lock (writing)
                try
                {
                    var tmp = index + ".tmp";
                    File.WriteAllText(tmp, body, new UTF8Encoding(false));
                    // File.Move does not overwrite an existing file on this framework, so the old
                    // index is deleted first. If the process dies between the delete and the move,
                    // the .tmp file holds the complete list, but Load does not read it, and the
                    // next start treats nothing as held.
                    if (File.Exists(index)) File.Delete(index);
                    File.Move(tmp, index);
                }
                catch (Exception e) { Log.Write("index not saved: " + e.Message); }
        }

        private void Sweep()
        {
            if (!Directory.Exists(root)) return;
            lock (gate)
            {
                // With no list (want is null, as when offline) nothing is counted as dead. Files
                // are removed only when a manifest was read and it no longer names them.
                foreach (var dead in have.Keys.Where(k => want != null && !want.ContainsKey(k)).ToList())
                {
                    have.Remove(dead);
                    Quietly(Path.Combine(root, dead.Replace('/', '\\')));
                }
                // Any file on disk that have does not name is deleted. This includes leftover
                // .part and .old files and files whose entry Load dropped.
                foreach (var f in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).ToList())
                    if (!have.ContainsKey(f.Substring(root.Length + 1).Replace('\\', '/')))
                        Quietly(f);
            }
        }

        // -- launcher ------------------------------------------------------

        // The new launcher is held to the digest and size the manifest names.
        private async Task<bool> ReplaceSelf(Manifest m, CancellationToken ct)
        {
            string tmp = Install.Exe + ".new";
            try
            {
                // The hash in the query is the first 16 characters, matching the form used for
                // game files, but the full digest is checked below.
                var exe = await http.GetByteArrayAsync(opt.Origin + "/" + m.LauncherPath + "?b=" + m.LauncherSha.Substring(0, 16));
                string sha;
                using (var h = SHA256.Create()) sha = Hex(h.ComputeHash(exe));
                if (sha != m.LauncherSha || exe.LongLength != m.LauncherSize)
                {
                    Log.Write("launcher build " + m.LauncherBuild + " refused: digest " + sha);
                    return false;
                }
                // The download is held entirely in memory and verified there, so nothing is
                // written to disk until it has passed.
                File.WriteAllBytes(tmp, exe);
                Install.Swap(tmp);
                Log.Write("launcher replaced by build " + m.LauncherBuild);
                return true;
            }
            catch (Exception e)
            {
                Log.Write("launcher update failed: " + e.Message);
                Quietly(tmp);
                return false;
            }
        }

        // -- manifest ------------------------------------------------------

        private async Task<Manifest> Read(CancellationToken ct)
        {
            // The query changes every launch, so no cache on the way anywhere
            // can answer for a build that has since been replaced.
            var req = new HttpRequestMessage(HttpMethod.Get, opt.Origin + "/build.json?t=" + DateTime.UtcNow.Ticks);
            req.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
            using (var resp = await http.SendAsync(req, ct))
            {
                if (resp.StatusCode == HttpStatusCode.NotFound) return null;
                resp.EnsureSuccessStatusCode();
                string json = await resp.Content.ReadAsStringAsync();
                try { return Manifest.Parse(json); }
                catch (Exception e) { Log.Write("manifest unreadable: " + e.Message); return null; }
            }
        }

        // -- small pieces --------------------------------------------------

        private static string Wide(string dir)
        {
            dir = Path.GetFullPath(dir);
            // The long-path prefix is added from 150 characters on, not 260, leaving room for the
            // relative paths joined under root. UNC paths, which already start with \\, are left
            // as they are.
            return dir.Length >= 150 && !dir.StartsWith("\\\\") ? "\\\\?\\" + dir : dir;
        }

        private static string Hex(byte[] b)
        {
            var s = new StringBuilder(b.Length * 2);
            foreach (byte x in b) s.Append(x.ToString("x2"));
            return s.ToString();
        }

        private static void Quietly(string f)
        {
            try { if (File.Exists(f)) File.Delete(f); }
            catch (IOException) { }                    // a held file goes at a later sweep
            catch (UnauthorizedAccessException) { }
        }
    }
}
