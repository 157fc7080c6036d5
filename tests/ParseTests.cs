/*
 * Checks Options.Parse on command lines and Manifest.Parse on build.json text. For options, it
 * covers precedence, malformed values, case and the text carried to a restart. For manifests, it
 * covers the accepted format, digest case and which file paths survive.
 */
using System.IO;
using Xunit;

namespace CastleBattle.Tests
{
    public class ParseTests
    {
        [Fact]
        public void TheSandboxWinsOverDataWhateverTheOrderAndInstalls()
        {
            // Both orders of the same two options must give the same result.
            foreach (var args in new[] { new[] { "--data=/tmp/d", "--sandbox=/tmp/s" }, new[] { "--sandbox=/tmp/s", "--data=/tmp/d" } })
            {
                Options o = Options.Parse(args);
                // The sandbox's full path with "data" appended replaces the explicit --data, and a
                // sandboxed run is not portable.
                Assert.Equal(Path.Combine(Path.GetFullPath("/tmp/s"), "data"), o.Data);
                Assert.False(o.Portable);
            }
        }

        [Fact]
        public void APathOptionWithoutAValueIsIgnored()
        {
            // "--data" has no "=value", and "/tmp/s" is a separate argument, not the value of
            // "--sandbox", so neither option takes effect.
            Options o = Options.Parse(new[] { "--data", "--sandbox", "/tmp/s" });
            Assert.Null(o.Sandbox);
            Assert.False(o.Portable);
        }

        [Fact]
        public void OriginDropsATrailingSlashIsPortableAndCarriedAndKeysMatchWithoutCase()
        {
            // An upper-case key still matches. The trailing slash is stripped, and Pass holds the
            // option quoted with a leading space, so that GameWindow can append it to "--updated"
            // when it restarts.
            Options o = Options.Parse(new[] { "--ORIGIN=http://localhost:9/" });
            Assert.Equal("http://localhost:9", o.Origin);
            Assert.True(o.Portable);
            Assert.Equal(" \"--ORIGIN=http://localhost:9\"", o.Pass);
        }

        [Fact]
        public void ABadDebugPortLeavesZero()
        {
            // A port that does not parse stays 0, which GameWindow treats as "no remote debugging
            // argument".
            Assert.Equal(0, Options.Parse(new[] { "--debug-port=x" }).DebugPort);
        }

        [Fact]
        public void AnotherFormatIsNullAndTheLauncherDigestIsKeptInLowerCase()
        {
            // A manifest whose format is not 1 gives null instead of a manifest.
            Assert.Null(Manifest.Parse("{\"format\":2,\"build\":\"b\",\"size\":0,\"files\":[]}"));
            Manifest m = Manifest.Parse("{\"format\":1,\"build\":\"b\",\"size\":0,\"files\":[],\"launcher\":{\"build\":4,\"path\":\"l.exe\",\"sha256\":\"ABCDEF\",\"size\":5}}");
            Assert.Equal("abcdef", m.LauncherSha);
        }

        [Fact]
        public void UnsafePathsAreDropped()
        {
            // The entries are, in order: a plain path, a parent step, a leading slash, an empty
            // segment, a drive-style colon and a backslash. Only the first is kept.
            Manifest m = Manifest.Parse("{\"format\":1,\"build\":\"b\",\"size\":0,\"files\":[[\"a/b.txt\",\"h\",1],[\"a/../b\",\"h\",1],[\"/b\",\"h\",1],[\"a//b\",\"h\",1],[\"c:b\",\"h\",1],[\"a\\\\b\",\"h\",1]]}");
            Assert.Equal(new[] { "a/b.txt" }, m.Files.Keys);
        }
    }
}
