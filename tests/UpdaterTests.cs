/*
 * Each test starts from an origin that has published three game files and from an empty sandbox.
 * It then runs the updater to its end, one or more times, and checks what it kept, removed or will
 * serve. The tests cover a first and a repeat fetch, a file that does not match its digest, a
 * missing or unreachable origin, files the manifest drops, and a repair that rehashes.
 */
using System;
using System.IO;
using Xunit;

namespace CastleBattle.Tests
{
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own origin on its own
        /// port, closed by Dispose.
        /// </summary>
        private readonly TestOrigin origin = new TestOrigin();
        private readonly Options opt;
        private string file;

        public UpdaterTests()
        {
            origin.Put("index.html", "<h1>castle</h1>");
            origin.Put("js/game.js", "var castle = 1;");
            origin.Put("css/game.css", "body {}");
            origin.Publish();
            opt = Sandbox.Use("--sandbox=" + Sandbox.Folder(), "--origin=" + origin.Url);
        }

        public void Dispose() { origin.Dispose(); }

        /// <summary>
        /// Downloaded game files are kept under the "game" folder of the data folder.
        /// </summary>
        private string Local(string rel) { return Path.Combine(opt.Data, "game", rel); }

        [Fact]
        public void AFirstRunFetchesAndKeepsEverythingAndTheNextFetchesNothing()
        {
            Updater up = Sandbox.Finish(opt);
            Assert.Equal(Phase.Ready, up.Phase);
            Assert.Equal(3, up.Files);
            Assert.True(File.Exists(Path.Combine(opt.Data, "game.index")));
            Assert.True(up.Serve("js/game.js", out file));
            Assert.Equal("var castle = 1;", File.ReadAllText(file));

            Updater again = Sandbox.Finish(opt);
            Assert.Equal(Phase.Ready, again.Phase);
            // The repeat run finds every file already held and indexed, so it has nothing to
            // fetch.
            Assert.Equal(0, again.Of);
        }

        [Fact]
        public void AFileUnlikeItsDigestIsRefused()
        {
            // Changing the file after Publish leaves its digest stale. The run still ends Ready,
            // but that one file is neither kept nor served, while the others are.
            origin.Put("js/game.js", "var castle = 2;");   // the manifest still names the old bytes
            Updater up = Sandbox.Finish(opt);
            Assert.Equal(Phase.Ready, up.Phase);
            Assert.False(File.Exists(Local("js/game.js")));
            Assert.False(up.Serve("js/game.js", out file));
            Assert.True(up.Serve("index.html", out file));
        }

        [Fact]
        public void OfflineServesWhatIsHeldAndA404ServesNothing()
        {
            Sandbox.Finish(opt);
            // With build.json answering 404, the updater plays live and serves nothing from disk,
            // even though a copy is held.
            origin.Manifest = null;
            Updater live = Sandbox.Finish(opt);
            Assert.Equal(Phase.Live, live.Phase);
            Assert.False(live.Serve("index.html", out file));

            // With the origin closed, the updater cannot reach it, goes offline and serves the
            // copy it holds.
            origin.Dispose();
            Updater offline = Sandbox.Finish(opt);
            Assert.Equal(Phase.Offline, offline.Phase);
            Assert.True(offline.Serve("index.html", out file));
        }

        [Fact]
        public void WhatTheManifestNoLongerNamesAndStrayFilesAreRemoved()
        {
            Sandbox.Finish(opt);
            byte[] dropped;
            origin.Files.TryRemove("css/game.css", out dropped);
            origin.Publish();
            // A file the manifest never named, put into the game folder, must also be deleted by
            // the next run.
            File.WriteAllText(Local("stray.txt"), "stray");
            Assert.Equal(Phase.Ready, Sandbox.Finish(opt).Phase);
            Assert.False(File.Exists(Local("css/game.css")));
            Assert.False(File.Exists(Local("stray.txt")));
            Assert.True(File.Exists(Local("index.html")));
        }

        [Fact]
        public void RepairRehashesAndFetchesAFileChangedBehindTheIndex()
        {
            Sandbox.Finish(opt);
            string js = Local("js/game.js"), index = Path.Combine(opt.Data, "game.index");
            // The file's bytes are changed, but its timestamp and the index are made to agree, so
            // an ordinary run still trusts the index and fetches nothing.
            long kept = File.GetLastWriteTimeUtc(js).Ticks;
            var stamp = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.WriteAllText(js, "var castle = 9;");
            File.SetLastWriteTimeUtc(js, stamp);
            // Mono sets times to the microsecond only, so the index is given the time as set.
            File.WriteAllText(index, File.ReadAllText(index).Replace("\t" + kept + "\t", "\t" + stamp.Ticks + "\t"));
            Assert.Equal(0, Sandbox.Finish(opt).Of);   // the index still vouches for it

            // Repair ignores the index, rehashes the file, finds it unlike its digest and
            // downloads only that one file again.
            Updater repaired = Sandbox.Finish(opt, true);
            Assert.Equal(1, repaired.Files);
            Assert.Equal("var castle = 1;", File.ReadAllText(js));
        }
    }
}
