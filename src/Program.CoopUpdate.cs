/*
 * Keeps a self-contained launcher folder up to date and starts the game from it. Main runs in one
 * of three modes: it installs the launcher into a new folder, it runs as a window that updates and
 * launches, or, with --game-menu and a process id, it talks to a running game over standard input
 * and output. Update holds a per-install named mutex and fetches signed release metadata through
 * ReleasePackage. It then downloads and verifies the archive in fixed-size parts, extracts it into
 * a staging folder, moves it under versions and switches the current-version pointer through
 * GameInstall. If the game fails to start after the switch, the pointer is rolled back and the
 * release hash is marked rejected.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Net;
using System.Net.Cache;
using System.Collections.Generic;
using System.IO.Compression;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CruiseUpdate {
    /// <summary>
    /// Outer JSON of latest.json. The signature covers the raw base64-decoded payload bytes, so the
    /// release metadata is parsed only after verification.
    /// </summary>
    [DataContract]
    internal sealed class Envelope {
        [DataMember(Name="payload", IsRequired=true)] public string Payload { get; set; }
        [DataMember(Name="signature", IsRequired=true)] public string Signature { get; set; }
    }

    [DataContract]
    internal sealed class ReleasePackage {
        /// <summary>
        /// The archive is served in parts of this many bytes (16 MiB). An interrupted download
        /// resumes only at whole-part boundaries.
        /// </summary>
        private const int PartBytes = 16777216;
        /// <summary>
        /// Upper bound on the declared archive size (3 GiB), checked in Fetch before any download
        /// starts.
        /// </summary>
        private const long MaxArchiveBytes = 3221225472L;
        /// <summary>
        /// Cap on the summed declared lengths of extracted files (8 GiB).
        /// </summary>
        private const long MaxInstalledBytes = 8589934592L;

        [DataMember(Name="schema", IsRequired=true)] public int Schema { get; set; }
        [DataMember(Name="version", IsRequired=true)] public string Version { get; set; }
        [DataMember(Name="sha256", IsRequired=true)] public string Hash { get; set; }
        [DataMember(Name="bytes", IsRequired=true)] public long Bytes { get; set; }

        public static bool TryVersion(string value, out Version version) {
            version = null;
            return value != null &&
                Regex.IsMatch(value, @"\A(?:0|[1-9][0-9]{0,5})\.(?:0|[1-9][0-9]{0,5})\.(?:0|[1-9][0-9]{0,5})\z", RegexOptions.CultureInvariant) &&
                System.Version.TryParse(value, out version);
        }

        /// <summary>
        /// Reads the signed manifest from the channel origin and verifies an RSA SHA-256 signature
        /// over the raw payload with the embedded public key. Only after that does it deserialize
        /// the release and range-check its fields. Every failure is an exception, which Update
        /// treats as a failed check.
        /// </summary>
        public static ReleasePackage Fetch() {
            Uri root = new Uri(UpdateChannel.Origin, UriKind.Absolute);
            // Only HTTPS origins are accepted. Relative paths below resolve against this root, so
            // Origin needs a trailing slash to keep its own path.
            if (root.Scheme != Uri.UriSchemeHttps) throw new InvalidDataException("Invalid update channel.");
            // The manifest is capped at 65536 bytes and fetched with caching disabled (exact is
            // false).
            Envelope envelope = Decode<Envelope>(FetchBytes(new Uri(root, "updates/latest.json"), 65536, false));
            // A null field decodes to an empty array, which then fails signature verification.
            byte[] payload = Convert.FromBase64String(envelope.Payload ?? "");
            byte[] signature = Convert.FromBase64String(envelope.Signature ?? "");
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
                // The key is loaded into an ephemeral container, so nothing is persisted in the
                // key store.
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(UpdateChannel.PublicKey);
                if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature))
                    throw new InvalidDataException("Release signature mismatch.");
            }
            ReleasePackage release = Decode<ReleasePackage>(payload);
            Version parsed;
            // Schema must be exactly 1 and Bytes must fall within 1..MaxArchiveBytes. Hash must be
            // 64 lowercase hex digits, the same form Hex produces, so the later ordinal comparison
            // with the computed digest can match.
            if (release.Schema != 1 || !TryVersion(release.Version, out parsed) ||
                    release.Bytes < 1L || release.Bytes > MaxArchiveBytes ||
                    release.Hash == null ||
                    !Regex.IsMatch(release.Hash, "\\A[0-9a-f]{64}\\z", RegexOptions.CultureInvariant))
                throw new InvalidDataException("Invalid release metadata.");
            return release;
        }
        /// <summary>
        /// Reads one object of type T from the buffer; a missing required member throws
        /// SerializationException.
        /// </summary>
        private static T Decode<T>(byte[] data) {
            using (MemoryStream input = new MemoryStream(data, false))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(input);
        }

        /// <summary>
        /// Reads one response fully into memory, with redirects off and fixed timeouts. With exact
        /// false, limit is only a ceiling. With exact true, the body must be exactly limit bytes,
        /// checked against Content-Length when present and against the bytes actually read.
        /// </summary>
        private static byte[] FetchBytes(Uri uri, int limit, bool exact) {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.AllowAutoRedirect = false;
            request.Timeout = 9000;
            request.ReadWriteTimeout = 12000;
            request.Accept = exact ? "application/octet-stream" : "application/json";
            if (!exact) request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                // Any non-200 reply is rejected before the body is read, including redirects,
                // since they are not followed.
                if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > limit ||
                        (exact && response.ContentLength >= 0L && response.ContentLength != limit))
                    throw new InvalidDataException("Unexpected update response.");
                using (Stream source = response.GetResponseStream())
                using (MemoryStream output = new MemoryStream(Math.Min(limit, 131072))) {
                    byte[] buffer = new byte[65536];
                    int count;
                    while ((count = source.Read(buffer, 0, buffer.Length)) > 0) {
                        // Compares against the remaining allowance before writing, so the buffer
                        // never grows past limit even if the server sends more than it declared.
                        if (count > limit - output.Length)
                            throw new InvalidDataException("Update response exceeds declared size.");
                        output.Write(buffer, 0, count);
                    }
                    // A body that ended early is rejected, so Download never appends a truncated
                    // part.
                    if (exact && output.Length != limit) throw new InvalidDataException("Incomplete update part.");
                    return output.ToArray();
                }
            }
        }
        /// <summary>
        /// Resumes or starts the archive at archivePath, appending parts in order and flushing each
        /// to disk, then hashes the whole file. On a hash mismatch the file is deleted, so the next
        /// attempt restarts from zero. The file is opened without sharing, so a second writer
        /// cannot open it at the same time.
        /// </summary>
        public void Download(string archivePath, Action<string> report) {
            Uri root = new Uri(UpdateChannel.Origin);
            bool verified;
            using (FileStream output = new FileStream(archivePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
                // Keeps only whole parts already on disk. With 16 MiB parts, a 40 MiB leftover
                // gives durable = 32 MiB and the trailing 8 MiB is truncated. A file exactly Bytes
                // long is kept as is and only rehashed.
                long durable = output.Length == Bytes ? Bytes : output.Length / PartBytes * PartBytes;
                // A leftover longer than the release restarts from empty. For example, a 48 MiB
                // file against Bytes of 40 MiB gives 48 MiB, which is reset to 0.
                if (durable > Bytes) durable = 0L;
                output.SetLength(durable);
                output.Position = durable;
                while (durable < Bytes) {
                    // The last part is shorter: for Bytes of 40 MiB the parts are 16, 16 and 8
                    // MiB.
                    int expected = (int)Math.Min(PartBytes, Bytes - durable);
                    // The part index is zero-padded to three digits (000, 001, ...). The URL also
                    // embeds version and hash, so parts from different releases never mix.
                    string part = (durable / PartBytes).ToString("D3", CultureInfo.InvariantCulture);
                    Uri uri = new Uri(root, "updates/releases/" + Version + "/" + Hash + "/" + part + ".part");
                    // Percentage of bytes already on disk, 0 to 99 inside the loop; ProgressWindow
                    // parses the number after the space.
                    report("DOWNLOAD " + (durable * 100L / Bytes).ToString(CultureInfo.InvariantCulture));
                    byte[] data;
                    try { data = FetchBytes(uri, expected, true); }
                    catch (WebException) { data = FetchBytes(uri, expected, true); }
                    output.Write(data, 0, data.Length);
                    // Flush(true) forces the part to disk, so a later resume can trust the file
                    // length.
                    output.Flush(true);
                    durable += data.Length;
                }
                report("VERIFY");
                // Rehashes from the start so that bytes kept from an earlier run are checked too.
                output.Position = 0L;
                using (SHA256 sha = SHA256.Create())
                    verified = StringComparer.Ordinal.Equals(Hex(sha.ComputeHash(output)), Hash);
            }
            // verified is computed inside the using block so the file is closed before it is
            // deleted.
            if (!verified) {
                File.Delete(archivePath);
                throw new InvalidDataException("Update archive hash mismatch.");
            }
        }
        /// <summary>
        /// Unpacks the archive into folder. If CruiseWindows/CruiseDemo.exe is present, the single
        /// CruiseWindows/ top folder is stripped. Each name is validated element by element,
        /// resolved to a full path that must stay under folder and be unique ignoring case, and
        /// written with CreateNew so nothing is overwritten. An empty archive, more than 20000
        /// entries, symbolic-link entries and data that disagrees with the declared entry length
        /// all throw.
        /// </summary>
        public void Extract(string archivePath, string folder) {
            string root = Path.GetFullPath(folder);
            char separator = Path.DirectorySeparatorChar;
            // The trailing separator makes the prefix check reject sibling folders whose names
            // merely start with root.
            string prefix = root + separator;
            // Case-insensitive, because names differing only in case would land on the same file
            // on a case-insensitive filesystem.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long total = 0L;
            using (FileStream package = File.OpenRead(archivePath))
            using (ZipArchive archive = new ZipArchive(package, ZipArchiveMode.Read)) {
                if (archive.Entries.Count == 0 || archive.Entries.Count > 20000)
                    throw new InvalidDataException("Unexpected archive entry count.");
                // When this entry exists, every entry must lie under CruiseWindows/ and that
                // prefix is removed. Otherwise names are used as they are.
                bool contained = archive.GetEntry("CruiseWindows/CruiseDemo.exe") != null;
                foreach (ZipArchiveEntry entry in archive.Entries) {
                    string name = entry.FullName;
                    if (contained) {
                        if (!name.StartsWith("CruiseWindows/", StringComparison.Ordinal)) throw new InvalidDataException("Mixed archive roots.");
                        name = name.Substring("CruiseWindows/".Length);
                        // The CruiseWindows/ directory entry itself maps to the root and is
                        // skipped.
                        if (name.Length == 0) continue;
                    }
                    bool directory = name.EndsWith("/", StringComparison.Ordinal);
                    // The high 16 bits of the external attributes hold Unix mode bits, and file
                    // type 0xA000 marks a symbolic link.
                    if (((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000) throw new InvalidDataException("A release must contain regular files.");
                    string[] elements = name.TrimEnd('/').Split('/');
                    foreach (string element in elements) ValidateElement(element);
                    // Even after ValidateElement, the resolved full path is checked against prefix
                    // as a second guard.
                    string target = Path.GetFullPath(Path.Combine(prefix, Path.Combine(elements)));
                    if (!target.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || !seen.Add(target))
                        throw new InvalidDataException("Archive path is outside the install root or duplicated.");
                    if (directory) {
                        Directory.CreateDirectory(target);
                        continue;
                    }
                    // Checked before writing, using declared lengths. The subtraction form cannot
                    // overflow. For example, with 7.5 GiB already written, an entry declaring 1
                    // GiB is refused.
                    if (entry.Length > MaxInstalledBytes - total)
                        throw new InvalidDataException("Expanded archive exceeds the install size limit.");
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    using (Stream source = entry.Open())
                    using (FileStream output = new FileStream(target, FileMode.CreateNew, FileAccess.Write)) {
                        byte[] buffer = new byte[65536]; int count;
                        while ((count = source.Read(buffer, 0, buffer.Length)) > 0) {
                            // Refuses data longer than the declared Length, so the cap on declared
                            // sizes also bounds the bytes actually written.
                            if (count > entry.Length - output.Length) throw new InvalidDataException("An archive entry exceeds its declared size.");
                            output.Write(buffer, 0, count);
                        }
                        if (output.Length != entry.Length) throw new InvalidDataException("Incomplete archive entry.");
                    }
                    total += entry.Length;
                }
            }
        }

        /// <summary>
        /// Rejects empty, "." and ".." elements, invalid file name characters, and trailing dots or
        /// spaces. It also rejects reserved device names with or without an extension, such as
        /// "COM1" or "nul.txt", including the superscript-digit COM and LPT forms.
        /// </summary>
        private static void ValidateElement(string name) {
            if (name.Length == 0 || name == "." || name == ".." ||
                    name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.EndsWith(".", StringComparison.Ordinal) || name.EndsWith(" ", StringComparison.Ordinal) ||
                    Regex.IsMatch(name, @"\A(?:CON|PRN|AUX|NUL|CONIN\$|CONOUT\$|COM[0-9¹²³]|LPT[0-9¹²³])(?:\.|$)", RegexOptions.IgnoreCase))
                throw new InvalidDataException("Invalid archive name.");
        }
        /// <summary>
        /// Lowercase hex without separators, matching the format required of release.Hash.
        /// </summary>
        internal static string Hex(byte[] value) { return BitConverter.ToString(value).Replace("-", "").ToLowerInvariant(); }
    }

    /// <summary>
    /// Manages an install root holding the launcher, a marker file, versions/&lt;version&gt;
    /// folders, a .updates staging folder, and two text pointers naming the current and previous
    /// versions. Each method that turns a version string into a folder path does so through
    /// VersionFolder, which validates the string first.
    /// </summary>
    internal sealed class GameInstall {
        public const string Launcher = "CruiseLauncher.exe";
        private const string Player = "CruiseDemo.exe", PlayerData = "CruiseDemo_Data";
        private const string CurrentFile = "current-version", PreviousFile = "previous-version", Marker = ".cruise-install";
        private readonly string root, versions, staging;

        /// <summary>
        /// Normalizes root and creates root, versions and staging. Each is refused if it, or any
        /// existing ancestor, is a reparse point.
        /// </summary>
        public GameInstall(string root) {
            this.root = Path.GetFullPath(root);
            versions = Path.Combine(this.root, "versions");
            staging = Path.Combine(this.root, ".updates");
            RequireLocalFolder(this.root); RequireLocalFolder(versions); RequireLocalFolder(staging);
        }
        /// <summary>
        /// An install is recognized only by the marker file existing, not by its contents.
        /// </summary>
        public static bool IsManaged(string root) { return File.Exists(Path.Combine(root, Marker)); }
        /// <summary>
        /// Creates or reuses CruiseCoop under parent, then starts the launcher copy there. For a
        /// new install only, it first copies the running executable and writes the marker. A
        /// non-empty folder without the marker is refused, so unrelated data is not adopted.
        /// </summary>
        public static void InstallLauncher(string source, string parent) {
            string target = Path.Combine(parent, "CruiseCoop");
            bool existing = IsManaged(target);
            if (!existing && Directory.Exists(target) && Directory.GetFileSystemEntries(target).Length > 0)
                throw new IOException("A different installation already uses the selected directory.");
            GameInstall install = new GameInstall(target);
            string copy = Path.Combine(target, Launcher);
            // The copy comes before the marker, so a failed copy leaves the folder unmarked.
            if (!existing) { File.Copy(source, copy, false); File.WriteAllText(Path.Combine(target, Marker), "CruiseCoop/1"); }
            Process.Start(new ProcessStartInfo(copy) { WorkingDirectory = install.root, UseShellExecute = false });
        }
        /// <summary>
        /// The mutex name is the SHA-256 of the upper-cased root without a trailing separator, so
        /// differently-cased spellings of the same folder share one session-local mutex. The caller
        /// owns and disposes it.
        /// </summary>
        public Mutex OpenLock() {
            using (SHA256 sha = SHA256.Create())
                return new Mutex(false, "Local\\CruiseCoop." + ReleasePackage.Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(root.TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant()))));
        }
        /// <summary>
        /// Falls back to the previous pointer when the current one is missing, linked, oversized,
        /// malformed or names an incomplete folder. Returns null if both fail.
        /// </summary>
        public string Current { get { return ReadVersion(CurrentFile) ?? ReadVersion(PreviousFile); } }
        private string ReadVersion(string name) {
            string path = Path.Combine(root, name);
            // Pointer files larger than 32 bytes are ignored.
            if (!File.Exists(path) || IsLink(path) || new FileInfo(path).Length > 32L) return null;
            string value = File.ReadAllText(path).Trim(); Version parsed;
            return ReleasePackage.TryVersion(value, out parsed) && ValidGame(VersionFolder(value)) ? value : null;
        }
        private string VersionFolder(string version) {
            Version parsed;
            if (!ReleasePackage.TryVersion(version, out parsed)) throw new InvalidDataException("Invalid installation version.");
            return Path.Combine(versions, version);
        }
        private static bool IsLink(string path) { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }
        /// <summary>
        /// Walks from path up to the drive root and fails if any existing level is a reparse point;
        /// only then creates the folder.
        /// </summary>
        private static void RequireLocalFolder(string path) {
            for (DirectoryInfo scan = new DirectoryInfo(path); scan != null; scan = scan.Parent)
                if (scan.Exists && (scan.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("The update folder uses a filesystem link.");
            Directory.CreateDirectory(path);
        }
        /// <summary>
        /// A folder counts as a game only if the player executable, the runtime DLL and the data
        /// folder all exist and none is a reparse point.
        /// </summary>
        private static bool ValidGame(string folder) {
            string player = Path.Combine(folder, Player), unity = Path.Combine(folder, "UnityPlayer.dll"), data = Path.Combine(folder, PlayerData);
            return Directory.Exists(folder) && !IsLink(folder) && File.Exists(player) && !IsLink(player) && File.Exists(unity) && !IsLink(unity) &&
                Directory.Exists(data) && !IsLink(data);
        }
        /// <summary>
        /// Returns the process with that id only if its main module is the current version's
        /// player. Otherwise it disposes the process and returns null.
        /// </summary>
        public Process GetMenuPlayer(int pid) {
            string version = Current; if (version == null) return null;
            Process process = Process.GetProcessById(pid);
            string player = Path.Combine(VersionFolder(version), Player);
            if (StringComparer.OrdinalIgnoreCase.Equals(process.MainModule.FileName, player)) return process;
            process.Dispose(); return null;
        }
        public bool IsRunning(string version) {
            string player = Path.Combine(VersionFolder(version), Player);
            bool running = false;
            // Matches by process name first, then by full module path. Processes that exit or deny
            // access during the check are skipped, and each candidate is disposed.
            foreach (Process candidate in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Player)))
                using (candidate)
                    try { if (!candidate.HasExited && StringComparer.OrdinalIgnoreCase.Equals(candidate.MainModule.FileName, player)) running = true; }
                    catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { }
            return running;
        }
        /// <summary>
        /// Rejection is keyed by hash, so a rebuilt release with the same version but a different
        /// hash is tried again.
        /// </summary>
        public bool Rejected(ReleasePackage release) { return File.Exists(Path.Combine(staging, release.Hash + ".rejected")); }
        public void MarkRejected(ReleasePackage release) {
            string marker = Path.Combine(staging, release.Hash + ".rejected");
            if (!File.Exists(marker)) using (File.Open(marker, FileMode.CreateNew, FileAccess.Write)) { }
        }

        /// <summary>
        /// Ensures versions/&lt;version&gt; holds exactly this release. An existing folder is
        /// accepted only if it is a valid game whose .archive-sha256 file equals the release hash.
        /// Otherwise the archive is downloaded into staging, extracted into a random .stage-
        /// folder, checked, stamped with the hash and renamed into place, so a half-written folder
        /// never appears under the version name.
        /// </summary>
        public void Prepare(ReleasePackage release, Action<string> report) {
            string target = VersionFolder(release.Version);
            if (File.Exists(target) || Directory.Exists(target)) {
                string marker = Path.Combine(target, ".archive-sha256");
                if (!ValidGame(target) || !File.Exists(marker) || IsLink(marker) || new FileInfo(marker).Length != 64L || File.ReadAllText(marker) != release.Hash)
                    throw new IOException("An unrelated build occupies this version directory.");
                return;
            }
            // Named by hash, so an interrupted download resumes on the next run for the same
            // release.
            string archive = Path.Combine(staging, release.Hash + ".zip.part");
            if (File.Exists(archive) && IsLink(archive)) throw new IOException("Update archive is a filesystem link.");
            release.Download(archive, report);
            string work = Path.GetFullPath(Path.Combine(versions, ".stage-" + Guid.NewGuid().ToString("N")));
            // Confirms the stage folder is a direct child of versions.
            if (!StringComparer.OrdinalIgnoreCase.Equals(Path.GetDirectoryName(work), versions)) throw new IOException("Invalid staging directory.");
            Directory.CreateDirectory(work);
            try {
                report("INSTALL"); release.Extract(archive, work);
                if (!ValidGame(work)) throw new InvalidDataException("The archive is missing Windows game files.");
                using (FileStream provenance = new FileStream(Path.Combine(work, ".archive-sha256"), FileMode.CreateNew)) {
                    byte[] hash = Encoding.ASCII.GetBytes(release.Hash); provenance.Write(hash, 0, hash.Length);
                }
                Directory.Move(work, target);
                // The archive is deleted only after the move succeeds; after a failure it stays
                // for reuse.
                File.Delete(archive);
            } finally {
                // Removes the stage folder if extraction or checks failed; after a successful move
                // it no longer exists.
                if (Directory.Exists(work) && !IsLink(work)) Directory.Delete(work, true);
            }
        }
        /// <summary>
        /// Writes the version into a staging file and swaps it in. File.Replace moves the old
        /// current pointer to previous in the same call; File.Move is used on first activation. The
        /// staging file is deleted if anything fails.
        /// </summary>
        public void Activate(string version) {
            if (!ValidGame(VersionFolder(version))) throw new IOException("Incomplete installation.");
            string current = Path.Combine(root, CurrentFile), previous = Path.Combine(root, PreviousFile);
            string staged = Path.Combine(staging, "current-" + Guid.NewGuid().ToString("N"));
            try {
                File.WriteAllText(staged, version, Encoding.ASCII);
                if (File.Exists(current)) {
                    if (IsLink(current) || (File.Exists(previous) && IsLink(previous))) throw new IOException("Invalid version pointer.");
                    File.Replace(staged, current, previous, true);
                } else File.Move(staged, current);
            } finally { if (File.Exists(staged)) File.Delete(staged); }
        }
        /// <summary>
        /// Launches the player with its own folder as the working directory. After an update, a
        /// nonzero exit within 2.2 seconds counts as a failed start. A process still running at
        /// that point, or one that exits with 0, counts as success.
        /// </summary>
        public void Start(string version, bool afterUpdate) {
            string folder = VersionFolder(version);
            if (!ValidGame(folder)) throw new IOException("The Windows game files are incomplete.");
            var info = new ProcessStartInfo(Path.Combine(folder, Player)) { UseShellExecute = false, WorkingDirectory = folder };
            using (Process process = Process.Start(info)) {
                if (process == null) throw new IOException("Windows did not start the game.");
                if (afterUpdate && process.WaitForExit(2200) && process.ExitCode != 0)
                    throw new IOException("The updated game closed on startup.");
            }
        }
    }

    /// <summary>
    /// Dialog that shows update stages from Run. Report may be called from a worker thread and
    /// marshals onto the UI thread; messages are dropped before the handle exists or after
    /// disposal.
    /// </summary>
    internal sealed class ProgressWindow : Form {
        private readonly Label status; private readonly ProgressBar meter; private readonly Button close;
        public ProgressWindow() {
            Text = "环岛首航"; ClientSize = new Size(444, 166); StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; BackColor = Color.FromArgb(23, 44, 50);
            ForeColor = Color.FromArgb(246, 236, 211); Font = new Font("Microsoft YaHei UI", 10F);
            status = new Label { Left = 23, Top = 24, Width = 397, Height = 47, Text = "正在准备启动游戏…" };
            meter = new ProgressBar { Left = 24, Top = 80, Width = 396, Height = 12, Style = ProgressBarStyle.Marquee };
            close = new Button { Text = "关闭", Left = 328, Top = 111, Width = 92, Height = 32, Visible = false };
            close.Click += delegate { Close(); }; Controls.Add(status); Controls.Add(meter); Controls.Add(close);
        }
        public void Report(string message) {
            if (IsDisposed || !IsHandleCreated) return;
            BeginInvoke(new Action(delegate {
                if (message.StartsWith("DOWNLOAD ", StringComparison.Ordinal)) {
                    // Expects the 0 to 99 percentage written by Download, which fits the bar's
                    // default 0 to 100 range.
                    int value = int.Parse(message.Substring("DOWNLOAD ".Length));
                    status.Text = "正在下载更新 " + value.ToString(CultureInfo.InvariantCulture) + "%";
                    meter.Style = ProgressBarStyle.Continuous; meter.Value = value; return;
                }
                meter.Style = ProgressBarStyle.Marquee;
                // Other codes, such as BUSY, READY or CURRENT, only switch the bar back to
                // marquee.
                switch (message) {
                case "CHECK": status.Text = "正在检查版本…"; break;
                case "VERIFY": status.Text = "正在校验更新文件…"; break;
                case "INSTALL": status.Text = "正在安装更新…"; break;
                case "RESTART": status.Text = "正在启动新版游戏…"; break;
                case "FAILED": status.Text = "暂时无法更新，正在尝试打开已安装版本。"; break;
                case "ROLLED_BACK": status.Text = "已恢复到上一版本。"; break;
                }
            }));
        }
        /// <summary>
        /// Called on the UI thread from the Shown handler; hides the bar and shows the close
        /// button.
        /// </summary>
        public void Failed(string message) { status.Text = message; meter.Hide(); close.Show(); }
    }

    internal static class Program {
        /// <summary>
        /// In menu mode it reports status codes on standard output. From an unmanaged folder it
        /// asks for a parent folder and installs a launcher copy there. From a managed folder it
        /// runs the update in the background behind ProgressWindow. Exceptions that reach the outer
        /// handler end with FAILED or a warning box.
        /// </summary>
        [STAThread]
        private static void Main(string[] args) {
            string stateRoot = AppDomain.CurrentDomain.BaseDirectory;
            bool menu = args.Length == 2 && args[0] == "--game-menu";
            try {
                // Applies TLS 1.2 to the HTTPS requests HttpWebRequest makes in this process.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                if (menu) {
                    int pid;
                    // Menu mode exits silently if the pid is not a number or the folder is not a
                    // managed install.
                    if (!int.TryParse(args[1], out pid) || !GameInstall.IsManaged(stateRoot)) return;
                    Run(new GameInstall(stateRoot), pid, Console.WriteLine); return;
                }
                Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
                if (!GameInstall.IsManaged(stateRoot)) {
                    using (FolderBrowserDialog dialog = new FolderBrowserDialog()) {
                        dialog.Description = "请选择安装位置。启动器会在所选位置新建 CruiseCoop 文件夹。";
                        dialog.ShowNewFolderButton = true;
                        if (dialog.ShowDialog() == DialogResult.OK) GameInstall.InstallLauncher(Application.ExecutablePath, dialog.SelectedPath);
                    }
                    return;
                }
                GameInstall install = new GameInstall(stateRoot);
                using (ProgressWindow window = new ProgressWindow()) {
                    // Work starts only once the window is visible, so Report has a handle to
                    // marshal onto. Run executes on a pool thread, and the window closes on
                    // success.
                    window.Shown += async delegate {
                        try { await Task.Run(delegate { Run(install, null, window.Report); }); window.Close(); }
                        catch (Exception) { window.Failed("暂时无法安装或启动。请检查网络和安装目录后重试。"); }
                    };
                    Application.Run(window);
                }
            } catch (Exception) {
                if (menu) Console.WriteLine("FAILED");
                else MessageBox.Show("无法使用所选安装目录。", "环岛首航", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        /// <summary>
        /// Serializes updates per install through the named mutex. If another process holds it,
        /// BUSY is reported. Windowed mode then throws so the window shows failure, while menu mode
        /// just returns. An abandoned mutex is treated as acquired.
        /// </summary>
        private static void Run(GameInstall install, int? pid, Action<string> report) {
            using (Mutex mutex = install.OpenLock()) {
                try { if (!mutex.WaitOne(0)) { report("BUSY"); if (!pid.HasValue) throw new IOException("An update is running."); return; } }
                catch (AbandonedMutexException) { }
                // ReleaseMutex throws ApplicationException when the calling thread does not own
                // the mutex; that case is ignored.
                try { Update(install, pid, report); } finally { try { mutex.ReleaseMutex(); } catch (ApplicationException) { } }
            }
        }
        /// <summary>
        /// Decides whether to install a newer release and what to launch. In windowed mode it
        /// returns early if the current version is already running; otherwise it checks, prepares
        /// and starts either the new or the current version. In menu mode it reports its progress
        /// as status codes and applies an update only after reading APPLY and seeing the game exit
        /// within 30 seconds.
        /// </summary>
        private static void Update(GameInstall install, int? pid, Action<string> report) {
            string current = install.Current; if (!pid.HasValue && current != null && install.IsRunning(current)) return;
            ReleasePackage offer = null;
            using (Process player = pid.HasValue ? install.GetMenuPlayer(pid.Value) : null) {
                if (pid.HasValue && player == null) return;
                report("CHECK");
                try {
                    ReleasePackage release = ReleasePackage.Fetch();
                    // Versions compare numerically, so 1.10.0 is newer than 1.9.0. With nothing
                    // installed, any fetched release is taken.
                    if (current == null || new Version(release.Version) > new Version(current)) {
                        // In windowed mode a rejected release falls through with offer null, so
                        // the current version is started.
                        if (install.Rejected(release)) { report("FAILED"); if (pid.HasValue) return; }
                        else { install.Prepare(release, report); offer = release; }
                    }
                }
                catch (Exception exc) when (exc is IOException || exc is InvalidDataException || exc is WebException || exc is UnauthorizedAccessException || exc is FormatException || exc is CryptographicException || exc is SerializationException) {
                    // Expected failures leave the installed version to be launched in windowed
                    // mode. With nothing installed, the error propagates to the window's failure
                    // message.
                    report("FAILED"); if (pid.HasValue) return; if (current == null) throw;
                }
                if (offer == null) { if (pid.HasValue) report("CURRENT"); else install.Start(current, false); return; }
                // Menu mode waits for the game to confirm and quit before swapping versions.
                if (player != null) { report("READY"); if (Console.ReadLine() != "APPLY" || !player.WaitForExit(30000)) return; }
                report("RESTART"); bool changed = false;
                // changed records whether the pointer already moved, so the rollback restores it
                // only in that case.
                try { install.Activate(offer.Version); changed = true; install.Start(offer.Version, true); }
                catch (Exception) when (current != null) {
                    if (changed) install.Activate(current);
                    install.Start(current, false);
                    // Rejection is recorded only when the new version was activated and then
                    // failed to start, so activation errors are retried on the next run.
                    if (changed) install.MarkRejected(offer);
                    report("ROLLED_BACK");
                }
            }
        }
    }
}
