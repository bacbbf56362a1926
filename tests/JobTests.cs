/*
 * Runs the launcher end to end through the shared Stand fixture. Each test publishes a release to
 * the local update server, builds an install root, and then runs the launcher under mono, either
 * with no arguments (the window job) or with "--game-menu <pid>" (the menu job). Each test then
 * checks what the launcher left behind: current-version, previous-version,
 * versions/<v>/started.log and the .updates folder. Menu tests talk to the launcher line by line
 * over its standard input and output. All tests share one server and one site, so each Publish
 * replaces the notice that an earlier test left.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace CruiseUpdate.Tests {
    /// <summary>
    /// Each job through the stand-in-channel launcher as users start it. Under Mono a managed
    /// player shows as mono-sgen, so where the launcher must recognise a running player it is a
    /// native one (Stand.Native); and Mono's wait on a process it did not start returns at once,
    /// so the menu's player closes before APPLY is sent.
    /// </summary>
    [Collection("stand")]
    public sealed class JobTests {
        /// <summary>
        /// The one fixture instance that xUnit hands to every class in the "stand" collection, so
        /// its Publish writes into the site that the running server serves.
        /// </summary>
        private readonly Stand stand;
        public JobTests(Stand stand) { this.stand = stand; }

        [Fact]
        public void FirstRunCopiesTheLauncherAndTheCopyInstallsTheRelease() {
            stand.Publish("1.0.0", false);
            string parent = Stand.Temp(), root = Path.Combine(parent, "CruiseCoop");
            GameInstall.InstallLauncher(Stand.Launcher, parent);
            Assert.True(GameInstall.IsManaged(root) && File.Exists(Path.Combine(root, GameInstall.Launcher)));
            // The copied launcher runs as its own process and starts the player, so the log is
            // polled for up to about 20 seconds rather than checked once.
            Stand.WaitFor(() => File.Exists(Path.Combine(root, "versions", "1.0.0", "started.log")));
            Assert.Equal("1.0.0", Stand.Read(root, "current-version"));

            // A parent whose CruiseCoop folder already exists and holds a save file but no install
            // marker; InstallLauncher is expected to throw IOException for it.
            string taken = Directory.CreateDirectory(Path.Combine(Stand.Temp(), "CruiseCoop")).Parent.FullName;
            File.WriteAllText(Path.Combine(taken, "CruiseCoop", "save.dat"), "");
            Assert.Throws<IOException>(() => GameInstall.InstallLauncher(Stand.Launcher, taken));
        }

        [Fact]
        public void WindowInstallsTheReleaseAndStartsIt() {
            stand.Publish("1.1.0", false);
            string root = Stand.Root();
            // Empty arguments select the window job; the test waits for the launcher to exit
            // before reading the files it wrote.
            Stand.Launch(root, "").WaitForExit();
            Assert.Equal("1.1.0", Stand.Read(root, "current-version"));
            // The log line starts with the text of the installed build's version.txt, so "1.1.0
            // started" shows that the new folder's data was loaded.
            Assert.StartsWith("1.1.0 started", Stand.Read(root, "versions/1.1.0/started.log"));
        }

        [Fact]
        public void WindowStartsTheInstalledBuildWhenTheNoticeFailsItsCheck() {
            stand.Publish("1.1.0", false);
            stand.Tamper();
            string root = Stand.Root();
            // The hand-installed 1.0.0 is current, so the check that fails must fall back to it,
            // and no 1.1.0 folder may appear.
            Stand.Install(root, "1.0.0", false);
            Stand.Launch(root, "").WaitForExit();
            Stand.WaitFor(() => File.Exists(Path.Combine(root, "versions", "1.0.0", "started.log")));
            Assert.False(Directory.Exists(Path.Combine(root, "versions", "1.1.0")));
        }

        [Fact]
        public void WindowLeavesARunningGameAlone() {
            stand.Publish("1.1.0", false);
            string root = Stand.Root();
            // A native process started from the install's own player path (a 60-second sleep)
            // makes the game look running to the launcher.
            using (Process player = Stand.Native(root, "1.0.0")) {
                Stand.Launch(root, "").WaitForExit();
                player.Kill();
            }
            Assert.False(Directory.Exists(Path.Combine(root, "versions", "1.1.0")));
            // GetFileSystemEntries throws if .updates is missing, so this assertion also needs the
            // launcher to have created that folder, and needs it empty.
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(root, ".updates")));
        }

        [Fact]
        public void MenuTellsCurrentOrPreparesAndAppliesTheUpdate() {
            string root = Stand.Root();
            using (Process player = Stand.Native(root, "1.0.0")) {
                stand.Publish("1.0.0", false);
                // When the published version matches the installed one, the menu answers CURRENT
                // after CHECK; Output closes stdin and reads until the launcher ends.
                Assert.Equal("CHECK\nCURRENT\n", Stand.Output(Stand.Launch(root, "--game-menu " + player.Id)));
                stand.Publish("1.1.0", false);
                Process menu = Stand.Launch(root, "--game-menu " + player.Id);
                // The download reports a whole percentage, which is 0 here before any bytes
                // arrive; READY means the new version is prepared and waits for APPLY.
                Assert.Equal(new[] { "CHECK", "DOWNLOAD 0", "VERIFY", "INSTALL", "READY" }, Stand.Lines(menu, 5));
                player.Kill();
                player.WaitForExit();
                // The player is killed and reaped first, so APPLY runs with no game open.
                menu.StandardInput.WriteLine("APPLY");
                Assert.Equal("RESTART", menu.StandardOutput.ReadLine());
                menu.WaitForExit();
            }
            Assert.Equal("1.1.0", Stand.Read(root, "current-version"));
            Assert.Equal("1.0.0", Stand.Read(root, "previous-version"));
        }

        [Fact]
        public void RollbackRestartsTheOldBuildAndNeverOffersTheNewOneAgain() {
            string root = Stand.Root();
            // The broken release has no version.txt, so its player exits at once with code 1 after
            // the switch.
            stand.Publish("1.1.0", true);
            using (Process player = Stand.Native(root, "1.0.0")) {
                Process menu = Stand.Launch(root, "--game-menu " + player.Id);
                Assert.Equal("READY", Stand.Lines(menu, 5)[4]);
                player.Kill();
                player.WaitForExit();
                // The old build becomes the player stand-in, so that its start again shows.
                Stand.Install(root, "1.0.0", false);
                menu.StandardInput.WriteLine("APPLY");
                // The new build's immediate exit makes the launcher switch back and report
                // ROLLED_BACK after RESTART.
                Assert.Equal(new[] { "RESTART", "ROLLED_BACK" }, Stand.Lines(menu, 2));
            }
            Assert.Equal("1.0.0", Stand.Read(root, "current-version"));
            Stand.WaitFor(() => File.Exists(Path.Combine(root, "versions", "1.0.0", "started.log")));
            Assert.Single(Directory.GetFiles(Path.Combine(root, ".updates"), "*.rejected"));
            using (Process player = Stand.Native(root, "1.0.0")) {
                // After the rejection, the same published 1.1.0 is answered with FAILED instead of
                // being prepared again.
                Assert.Equal("CHECK\nFAILED\n", Stand.Output(Stand.Launch(root, "--game-menu " + player.Id)));
                player.Kill();
            }
        }
    }
}
