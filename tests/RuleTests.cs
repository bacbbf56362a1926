/*
 * Tests the update rules by calling ReleasePackage and GameInstall directly: zip extraction, the
 * version format, reading the current version and reusing a version folder. ChannelTests join the
 * "stand" collection because Fetch and Download talk to the local server: one test checks the
 * signed notice, the other checks a resumed download and its hash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace CruiseUpdate.Tests {
    public sealed class RuleTests {
        /// <summary>
        /// Shifting the mode left by 16 puts it in the high half of ExternalAttributes, where zip
        /// keeps the Unix mode; the 0xA1FF case sets a file type that marks the entry as a symbolic
        /// link.
        /// </summary>
        private static string Zip(int unixMode, params string[] names) {
            return Stand.Zip(delegate (ZipArchive archive) {
                foreach (string name in names) archive.CreateEntry(name).ExternalAttributes = unixMode << 16;
            });
        }

        [Fact]
        public void ExtractStripsTheWrapperAndRefusesUnsafeEntries() {
            string folder = Stand.Temp();
            // The single top-level CruiseWindows folder is dropped, so its files land directly in
            // the target folder.
            new ReleasePackage().Extract(Zip(0, "CruiseWindows/", "CruiseWindows/CruiseDemo.exe", "CruiseWindows/CruiseDemo_Data/level0"), folder);
            Assert.True(File.Exists(Path.Combine(folder, "CruiseDemo.exe")) && File.Exists(Path.Combine(folder, "CruiseDemo_Data", "level0")));
            // Each archive must raise InvalidDataException: an entry escaping with "..", a link,
            // the device name CON, two names equal but for case, and a wrapper entry mixed with a
            // top-level file.
            foreach (string archive in new[] {
                    Zip(0, "../escape.txt"), Zip(0xA1FF, "link"), Zip(0, "CON.txt"), Zip(0, "save.dat", "SAVE.dat"),
                    Zip(0, "CruiseWindows/CruiseDemo.exe", "other.txt") })
                Assert.Throws<InvalidDataException>(() => new ReleasePackage().Extract(archive, Stand.Temp()));
        }

        [Fact]
        public void VersionsAreThreePlainNumbers() {
            Version parsed;
            // "1.20.300" passes; a leading zero in "02", a fourth part and the seven-digit part
            // "1234567" are all refused.
            Assert.True(ReleasePackage.TryVersion("1.20.300", out parsed));
            Assert.False(ReleasePackage.TryVersion("1.02.0", out parsed) || ReleasePackage.TryVersion("1.2.3.4", out parsed) || ReleasePackage.TryVersion("1234567.0.0", out parsed));
        }

        [Fact]
        public void CurrentFallsBackToThePreviousVersion() {
            string root = Stand.Temp();
            Stand.Install(root, "1.0.0", false);
            File.WriteAllText(Path.Combine(root, "previous-version"), "1.0.0");
            // current-version names 2.0.0, which has no folder, so Current answers the installed
            // previous version 1.0.0.
            File.WriteAllText(Path.Combine(root, "current-version"), "2.0.0");
            Assert.Equal("1.0.0", new GameInstall(root).Current);
        }

        [Fact]
        public void PrepareRefusesAVersionFolderOfAnotherArchive() {
            string root = Stand.Temp();
            Stand.Install(root, "1.0.0", false);
            // The folder's recorded archive hash (64 'a') differs from the release's (64 'b'), so
            // Prepare must refuse to reuse the folder; the empty delegate drops progress reports.
            File.WriteAllText(Path.Combine(root, "versions", "1.0.0", ".archive-sha256"), new string('a', 64));
            ReleasePackage release = new ReleasePackage { Version = "1.0.0", Hash = new string('b', 64) };
            Assert.Throws<IOException>(() => new GameInstall(root).Prepare(release, delegate { }));
        }
    }

    [Collection("stand")]
    public sealed class ChannelTests {
        private readonly Stand stand;
        public ChannelTests(Stand stand) { this.stand = stand; }

        [Fact]
        public void FetchRefusesANoticeChangedAfterSigning() {
            stand.Publish("1.0.0", false);
            stand.Tamper();
            Assert.Equal("Release signature mismatch.", Assert.Throws<InvalidDataException>(() => ReleasePackage.Fetch()).Message);
        }

        [Fact]
        public void DownloadResumesWholePartsAndChecksTheHash() {
            const int part = 16777216;
            byte[] data = new byte[part + 1000];
            // A fixed seed gives the same bytes on every run.
            new Random(7).NextBytes(data);
            string archive = Path.Combine(Stand.Temp(), "release.zip"), partial = archive + ".part";
            File.WriteAllBytes(archive, data);
            stand.Publish(archive, "2.0.0");
            ReleasePackage release = ReleasePackage.Fetch();
            // A torn tail after the first whole part is cut off, and only the second part is fetched.
            File.WriteAllBytes(partial, data.Take(part).Concat(new byte[500]).ToArray());
            List<string> reports = new List<string>();
            release.Download(partial, reports.Add);
            Assert.Equal(new[] { "DOWNLOAD 99", "VERIFY" }, reports);
            Assert.Equal(data, File.ReadAllBytes(partial));
            // A kept part that is wrong fails the hash, and the file goes so that the next try starts over.
            data[0] ^= 1;
            File.WriteAllBytes(partial, data.Take(part).ToArray());
            Assert.Throws<InvalidDataException>(() => release.Download(partial, reports.Add));
            Assert.False(File.Exists(partial));
        }
    }
}
