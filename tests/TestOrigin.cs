using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// Install keeps the sandbox, and Runtime its folder, in static fields.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CastleBattle.Tests
{
    // The game's origin for the tests, on a free port of 127.0.0.1: files by
    // path, "/" giving index.html, and build.json as Publish last made it.
    internal sealed class TestOrigin : IDisposable
    {
        public readonly ConcurrentDictionary<string, byte[]> Files = new ConcurrentDictionary<string, byte[]>();
        public readonly string Url;
        public string Manifest;   // null: build.json answers 404
        private readonly HttpListener listener = new HttpListener();

        public TestOrigin()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            Task.Run(Answer);
        }

        public void Put(string path, string body) { Files[path] = Encoding.UTF8.GetBytes(body); }

        // A manifest that names every file as it is now.
        public void Publish()
        {
            string files = string.Join(",", Files.OrderBy(f => f.Key, StringComparer.Ordinal).Select(f => "[\"" + f.Key + "\",\"" + Digest(f.Value) + "\"," + f.Value.Length + "]"));
            Manifest = "{\"format\":1,\"build\":\"" + Digest(Encoding.UTF8.GetBytes(files)) + "\",\"size\":" + Files.Values.Sum(b => b.Length) + ",\"files\":[" + files + "]}";
        }

        private static string Digest(byte[] b)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(b)).Replace("-", "").Substring(0, 16).ToLowerInvariant();
        }

        private async Task Answer()
        {
            while (true)
            {
                HttpListenerContext c;
                try { c = await listener.GetContextAsync(); }
                catch (Exception) { return; }   // closed
                string path = Uri.UnescapeDataString(c.Request.Url.AbsolutePath.Substring(1));
                byte[] body = null;
                if (path == "build.json") body = Manifest == null ? null : Encoding.UTF8.GetBytes(Manifest);
                else Files.TryGetValue(path == "" ? "index.html" : path, out body);
                c.Response.StatusCode = body == null ? 404 : 200;
                if (body != null) c.Response.OutputStream.Write(body, 0, body.Length);
                c.Response.Close();
            }
        }

        public void Dispose() { listener.Close(); }
    }

    internal static class Sandbox
    {
        public static string Folder() { return Path.Combine(Path.GetTempPath(), "castle-tests", Guid.NewGuid().ToString("N")); }

        // Parsed and put in force as Program.Main does.
        public static Options Use(params string[] args)
        {
            Options o = Options.Parse(args);
            Install.Use(o);
            return o;
        }

        // Runs an updater as GameWindow starts it, until its run has ended.
        public static Updater Finish(Options o, bool repair = false)
        {
            var up = new Updater(o);
            var done = new ManualResetEventSlim();
            up.Changed += () => { if (up.Phase >= Phase.Ready) done.Set(); };
            up.Start(repair);
            Assert.True(done.Wait(30000), "the update did not end");
            return up;
        }
    }
}
