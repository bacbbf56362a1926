/*
 * Gives the tests their shared fixture: one Python update server per test run, serving a temporary
 * site on port 8443. Static helpers build zip releases, publish them or alter the published
 * notice, make install roots and hand-installed builds, and run the launcher under mono with its
 * streams redirected. Parallel runs are off because every test shares that server, site and port.
 * All temporary folders sit under one Scratch folder, which Dispose deletes after it stops the
 * server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CruiseUpdate.Tests {
    /// <summary>
    /// Ties the name "stand" to a single Stand, which is created before the first test of any class
    /// in that collection and disposed after the last.
    /// </summary>
    [CollectionDefinition("stand")]
    public sealed class StandCollection : ICollectionFixture<Stand> { }

    /// <summary>
    /// The shared set-up: the stand-in update server serving a temporary site, releases of the
    /// player stand-in, and install roots for the stand-in-channel launcher.
    /// </summary>
    public sealed class Stand : IDisposable {
        /// <summary>
        /// Scratch is unique per run through a fresh Guid, and every Temp folder is made under it,
        /// so one recursive delete clears them all.
        /// </summary>
        private static readonly string Here = AppDomain.CurrentDomain.BaseDirectory, Scratch = Path.Combine(Path.GetTempPath(), "cruise-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Climbs four folders up from the test output folder to the stubs folder that holds
        /// update_server.py.
        /// </summary>
        private static readonly string Stubs = Path.GetFullPath(Path.Combine(Here, "..", "..", "..", "..", "stubs"));
        /// <summary>
        /// Both the launcher and the player program are expected in the test output folder.
        /// </summary>
        public static readonly string Launcher = Path.Combine(Here, GameInstall.Launcher), Player = Path.Combine(Here, "CruiseDemo.exe");
        /// <summary>
        /// The folder that the server serves and that publish writes into; Tamper edits
        /// updates/latest.json inside it.
        /// </summary>
        private readonly string site = Temp();
        private readonly Process server;

        public Stand() {
            server = Python("serve", site);
            // Standard error is redirected, so it is drained in the background; an unread pipe
            // that fills can block the server.
            server.BeginErrorReadLine();
            // Polls until a TCP connect to the server's port succeeds, so no test runs before the
            // server listens.
            WaitFor(delegate { try { using (new TcpClient("127.0.0.1", 8443)) return true; } catch (SocketException) { return false; } });
        }
        public void Dispose() {
            server.Kill();
            // An IOException while deleting is ignored, so files still held open do not fail
            // teardown.
            try { Directory.Delete(Scratch, true); } catch (IOException) { }
        }

        public static string Temp() { return Directory.CreateDirectory(Path.Combine(Scratch, Guid.NewGuid().ToString("N"))).FullName; }
        public static void WaitFor(Func<bool> condition) {
            // The condition is checked before each sleep: it gets up to 201 checks 100 ms apart,
            // about 20 seconds, before TimeoutException.
            for (int tries = 0; !condition(); tries++) {
                if (tries == 200) throw new TimeoutException();
                Thread.Sleep(100);
            }
        }
        public static string Zip(Action<ZipArchive> fill) {
            string path = Path.Combine(Temp(), "release.zip");
            // The archive is disposed before the path is returned, so the zip file is complete on
            // disk; each call uses a fresh folder, so the shared name never collides.
            using (ZipArchive archive = new ZipArchive(File.Create(path), ZipArchiveMode.Create)) fill(archive);
            return path;
        }
        public static void Add(ZipArchive archive, string name, byte[] data) {
            using (Stream entry = archive.CreateEntry(name).Open()) entry.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Waits for the publish script to exit, so the new notice is in place before the test goes
        /// on.
        /// </summary>
        public void Publish(string archive, string version) { Python("publish", archive, version, site).WaitForExit(); }
        /// <summary>Publishes the player stand-in as a release; a broken one lacks its data file.</summary>
        public void Publish(string version, bool broken) {
            Publish(Zip(delegate (ZipArchive archive) {
                Add(archive, "CruiseWindows/CruiseDemo.exe", File.ReadAllBytes(Player));
                Add(archive, "CruiseWindows/UnityPlayer.dll", new byte[0]);
                archive.CreateEntry("CruiseWindows/CruiseDemo_Data/");
                // version.txt carries the version, so the player's started.log line names the
                // build that ran.
                if (!broken) Add(archive, "CruiseWindows/CruiseDemo_Data/version.txt", Encoding.ASCII.GetBytes(version));
            }), version);
        }
        /// <summary>Changes the published notice's payload after it was signed.</summary>
        public void Tamper() {
            string path = Path.Combine(site, "updates", "latest.json");
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(Envelope));
            Envelope notice;
            using (Stream input = File.OpenRead(path)) notice = (Envelope)serializer.ReadObject(input);
            string payload = Encoding.UTF8.GetString(Convert.FromBase64String(notice.Payload));
            // Puts a "1" before the version value, for example "1.1.0" becomes "11.1.0", then
            // writes the envelope back with its old signature.
            notice.Payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload.Replace("\"version\": \"", "\"version\": \"1")));
            using (Stream output = File.Create(path)) serializer.WriteObject(output, notice);
        }

        /// <summary>An install root: the launcher and the marker, as a first run leaves them.</summary>
        public static string Root() {
            string root = Temp();
            File.Copy(Launcher, Path.Combine(root, GameInstall.Launcher));
            // Each root gets its own launcher copy and marker file.
            File.WriteAllText(Path.Combine(root, ".cruise-install"), "CruiseCoop/1");
            return root;
        }
        /// <summary>
        /// Installs a build by hand as the current version: the player stand-in, or a native
        /// program that Mono shows under the player's name and path.
        /// </summary>
        public static void Install(string root, string version, bool native) {
            string folder = Path.Combine(root, "versions", version), player = Path.Combine(folder, "CruiseDemo.exe");
            Directory.CreateDirectory(Path.Combine(folder, "CruiseDemo_Data"));
            File.WriteAllText(Path.Combine(folder, "CruiseDemo_Data", "version.txt"), version);
            File.WriteAllText(Path.Combine(folder, "UnityPlayer.dll"), "");
            // File.Copy without overwrite throws if the target exists; Delete first lets a build
            // replace an earlier one, and it does not throw when the file is missing.
            File.Delete(player);
            File.Copy(native ? "/bin/sleep" : Player, player);
            // current-version is written last, after the folder is complete.
            File.WriteAllText(Path.Combine(root, "current-version"), version);
        }
        public static Process Native(string root, string version) {
            Install(root, version, true);
            // The process sleeps for 60 seconds unless killed; its Id is what the menu job
            // receives after --game-menu.
            return Process.Start(Path.Combine(root, "versions", version, "CruiseDemo.exe"), "60");
        }
        public static Process Launch(string root, string arguments) {
            return Start("mono", "\"" + Path.Combine(root, GameInstall.Launcher) + "\" " + arguments);
        }
        public static string[] Lines(Process process, int count) {
            string[] lines = new string[count];
            // Each read blocks until a line arrives; if output ends early, ReadLine gives null for
            // the remaining slots.
            for (int i = 0; i < count; i++) lines[i] = process.StandardOutput.ReadLine();
            return lines;
        }
        /// <summary>All that a launcher tells when nothing is typed to it.</summary>
        public static string Output(Process process) {
            // Closing stdin tells the launcher no command will come; ReadToEnd then returns once
            // the launcher closes its output.
            process.StandardInput.Close();
            return process.StandardOutput.ReadToEnd();
        }
        public static string Read(string root, string file) { return File.ReadAllText(Path.Combine(root, file)); }

        private static Process Python(params string[] arguments) {
            // Every argument is wrapped in double quotes, so paths with spaces stay single
            // arguments.
            return Start("python3", "\"" + Path.Combine(Stubs, "update_server.py") + "\" \"" + string.Join("\" \"", arguments) + "\"");
        }
        private static Process Start(string program, string arguments) {
            // Redirecting the streams requires UseShellExecute to be false.
            return Process.Start(new ProcessStartInfo(program, arguments) {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            });
        }
    }
}
