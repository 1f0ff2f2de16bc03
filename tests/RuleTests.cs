/*
 * Tests the rules behind install and uninstall that need no network: manifest and backend parsing
 * in Net, how InstallMarker reads a marker, PathUtil's choice of install folder, and Leftovers
 * restoring a rollback folder. Each test gets its own temporary root, which Dispose deletes.
 */
using System;
using System.IO;
using Xunit;

namespace EvtaLix.Setup.Tests
{
    /// <summary>The rules install and uninstall rest on.</summary>
    public sealed class RuleTests : IDisposable
    {
        /// <summary>
        /// This address is never contacted. ParseManifest judges the download URLs in a manifest
        /// against it.
        /// </summary>
        private static readonly Uri Backend = new Uri("https://backend.example/");
        private readonly string root = Path.Combine(Path.GetTempPath(), "evtalix-tests-" + Guid.NewGuid().ToString("N"));

        public RuleTests() => Directory.CreateDirectory(root);

        public void Dispose() => Directory.Delete(root, true);

        /// <summary>
        /// Builds a one-entry manifest with no size field. The defaults are valid, and each test
        /// changes a single field.
        /// </summary>
        private static string Manifest(string version = "1.2.3", string url = "https://backend.example/l.zip", string exe = "evtalix-launcher.exe")
            => "[{\"id\":\"evtalix_launcher\",\"executable\":\"" + exe + "\",\"versions\":[{\"version\":\"" + version + "\",\"url\":\"" + url + "\"}]}]";

        /// <summary>
        /// The four cases are not JSON, an object instead of an array, an entry for another id, and
        /// a launcher entry with no versions. Each of them must throw SetupException.
        /// </summary>
        [Theory]
        [InlineData("not json")]
        [InlineData("{\"id\":\"evtalix_launcher\"}")]
        [InlineData("[{\"id\":\"something_else\"}]")]
        [InlineData("[{\"id\":\"evtalix_launcher\",\"versions\":[]}]")]
        public void ManifestWithoutALauncherBuildIsRefused(string json)
        {
            Assert.Throws<SetupException>(() => Net.ParseManifest(json, Backend));
        }

        [Fact]
        public void ManifestRulesOnVersionExecutableAndDownloadHost()
        {
            var release = Net.ParseManifest(Manifest(), Backend);
            Assert.Equal("1.2.3", release.Version);
            Assert.Equal("evtalix-launcher.exe", release.Executable);

            // A two-part version is refused. The C# literal "..\\\\evil.exe" becomes
            // "..\\evil.exe" in the JSON, which reads as ..\evil.exe, a path out of the folder. A
            // .bat file is refused as not an .exe. A download on another host, or over plain http
            // on the backend's own host, is also refused.
            Assert.Throws<SetupException>(() => Net.ParseManifest(Manifest(version: "1.2"), Backend));
            Assert.Throws<SetupException>(() => Net.ParseManifest(Manifest(exe: "..\\\\evil.exe"), Backend));
            Assert.Throws<SetupException>(() => Net.ParseManifest(Manifest(exe: "launcher.bat"), Backend));
            Assert.Throws<SetupException>(() => Net.ParseManifest(Manifest(url: "https://elsewhere.example/l.zip"), Backend));
            Assert.Throws<SetupException>(() => Net.ParseManifest(Manifest(url: "http://backend.example/l.zip"), Backend));
        }

        [Fact]
        public void BackendMustBeGivenValidAndHttpsOffLoopback()
        {
            // An empty string, an ftp scheme and plain http to a non-loopback host are all
            // refused. Plain http is accepted on 127.0.0.1.
            Assert.Throws<SetupException>(() => Net.ParseBackend(""));
            Assert.Throws<SetupException>(() => Net.ParseBackend("ftp://backend.example"));
            Assert.Throws<SetupException>(() => Net.ParseBackend("http://backend.example"));
            Assert.Equal("127.0.0.1", Net.ParseBackend("http://127.0.0.1:8080/").Host);
        }

        [Fact]
        public void MarkerClaimsOnlyPlainNamesAndOnlyForThisProduct()
        {
            // Only "ok.dll" survives, because ".." and "a/b" are not plain names. An executable
            // given as Uninstall.exe is replaced by evtalix-launcher.exe.
            File.WriteAllText(Path.Combine(root, InstallMarker.FileName),
                "{\"product\":\"evtalix_launcher\",\"version\":\"1.0.0\",\"executable\":\"Uninstall.exe\",\"entries\":[\"..\",\"a/b\",\"ok.dll\"]}");
            var marker = InstallMarker.Read(root);
            Assert.Equal(new[] { "ok.dll" }, marker.Entries);
            Assert.Equal("evtalix-launcher.exe", marker.Executable);

            // A marker for another product reads as null, and with no marker the folder does not
            // count as an install.
            File.WriteAllText(Path.Combine(root, InstallMarker.FileName), "{\"product\":\"other\",\"entries\":[\"ok.dll\"]}");
            Assert.Null(InstallMarker.Read(root));
            Assert.False(PathUtil.LooksLikeInstall(root, null));
        }

        [Fact]
        public void InstallFolderMustBeANewFullPath()
        {
            // A relative path, a drive root, the user profile and LocalAppData\Programs each
            // return a reason. A new folder under root returns null.
            Assert.NotNull(PathUtil.WhyNotAnInstallDir("Programs/EvtaLix Launcher"));
            Assert.NotNull(PathUtil.WhyNotAnInstallDir(Path.GetPathRoot(root)));
            Assert.NotNull(PathUtil.WhyNotAnInstallDir(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)));
            Assert.NotNull(PathUtil.WhyNotAnInstallDir(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs")));
            Assert.Null(PathUtil.WhyNotAnInstallDir(Path.Combine(root, "EvtaLix Launcher")));

            // A path to an existing file passes the default check and fails only with strict set
            // to true.
            var file = Path.Combine(root, "taken");
            File.WriteAllText(file, "");
            Assert.Null(PathUtil.WhyNotAnInstallDir(file));
            Assert.NotNull(PathUtil.WhyNotAnInstallDir(file, strict: true));
        }

        [Fact]
        public void RollbackFolderIsRestoredWhenNoInstallIsLeft()
        {
            var installDir = Path.Combine(root, "EvtaLix Launcher");
            // The rollback folder sits beside the install folder, named with a leading dot and an
            // .old- suffix, and holds a 1.0.0 marker and the launcher. With no install folder
            // present, Clean is expected to return nothing and move that folder back into place.
            var old = Path.Combine(root, ".EvtaLix Launcher.old-0123abcd");
            Directory.CreateDirectory(old);
            new InstallMarker("1.0.0", "evtalix-launcher.exe", new[] { "evtalix-launcher.exe", InstallMarker.FileName }).Write(old);
            File.WriteAllText(Path.Combine(old, "evtalix-launcher.exe"), "v1");

            Assert.Empty(Leftovers.Clean(installDir, install: true));

            Assert.False(Directory.Exists(old));
            Assert.Equal("v1", File.ReadAllText(Path.Combine(installDir, "evtalix-launcher.exe")));
        }
    }
}
