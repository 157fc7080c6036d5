/*
 * Checks the install steps inside a throwaway sandbox: Setup copies the running executable into
 * place, Swap moves a new executable in and keeps the old one beside it, and Tidy deletes that old
 * copy. It also checks that Runtime.Unpack writes the WebView2 wrapper and loader, and that
 * Runtime.Resolve declines assemblies that are not its own.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace CastleBattle.Tests
{
    public class InstallTests
    {
        [Fact]
        public void SetupCopiesTheRunningExeIntoTheSandbox()
        {
            // Each test uses a fresh folder because Install keeps the sandbox in a static field.
            Sandbox.Use("--sandbox=" + Sandbox.Folder());
            Assert.True(Install.Setup());
            Assert.Equal(File.ReadAllBytes(Application.ExecutablePath), File.ReadAllBytes(Install.Exe));
        }

        [Fact]
        public void SwapKeepsTheOldExeAsOldAndTidyRemovesIt()
        {
            Sandbox.Use("--sandbox=" + Sandbox.Folder());
            Directory.CreateDirectory(Install.Dir);
            File.WriteAllText(Install.Exe, "old");
            File.WriteAllText(Install.Exe + ".new", "new");
            Install.Swap(Install.Exe + ".new");
            Assert.Equal("new", File.ReadAllText(Install.Exe));
            Assert.Equal("old", File.ReadAllText(Install.Exe + ".old"));
            Install.Tidy();
            Assert.False(File.Exists(Install.Exe + ".old"));
        }

        [Fact]
        public void UnpackWritesTheWrapperAndLoaderAndResolveLeavesOtherAssemblies()
        {
            string data = Sandbox.Folder();
            Runtime.Unpack(data);
            string bin = Path.Combine(data, "bin", Brand.WebView2);
            Assert.True(File.Exists(Path.Combine(bin, "Microsoft.Web.WebView2.Core.dll")));
            Assert.True(File.Exists(Path.Combine(bin, "WebView2Loader.dll")));
            // Null from an AssemblyResolve handler means "not mine", so the runtime goes on to
            // look for System.Xml as usual.
            Assert.Null(Runtime.Resolve(null, new ResolveEventArgs("System.Xml, Version=4.0.0.0")));
        }
    }
}
