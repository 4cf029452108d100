/*
 * Runs as a separate updater process launched from a per-job directory, then applies the staged
 * package to the current user's install. Main waits for the calling app to exit and holds the
 * exclusive desktop.lock for the whole install. InstalledRelease checks that the registered
 * install matches the running build. UpdatePackage checks the manifest, the package's size and
 * SHA-256, the code-signing publisher against the installed app's, and the package's Property
 * table, and msiexec then installs into the existing folder. Afterwards the registry is read
 * again, a failure message goes to the shared result file through UpdateJob, the job directory is
 * cleaned and the app may be restarted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32;

/// <summary>
/// The lowercase properties need public setters because JavaScriptSerializer fills public
/// properties whose names match the JSON keys.
/// </summary>
internal sealed class UpdateManifest {
    internal const int MaximumLength = 4096;
    /// <summary>
    /// 512 × 1024 × 1024 = 536,870,912 bytes.
    /// </summary>
    internal const long MaximumPackageSize = 512L * 1024L * 1024L;

    public string version { get; set; }
    public long size { get; set; }
    public string sha256 { get; set; }

    /// <summary>
    /// Parses again on every access; only manifests that passed Read's regex are guaranteed to
    /// parse.
    /// </summary>
    internal Version Version { get { return Version.Parse(version); } }
    /// <summary>
    /// The version text goes straight into a file name, which is acceptable only because Read
    /// limits it to digits and two dots, so no path separators can appear.
    /// </summary>
    internal string FileName { get { return "Salt-UI-" + version + "-Windows-x64.msi"; } }

    internal static UpdateManifest Read(byte[] bytes) {
        // The byte count is checked before decoding, so oversized input is never turned into a
        // string.
        if (bytes.Length == 0 || bytes.Length > MaximumLength) throw new InvalidDataException("The update manifest has an invalid size.");
        var serializer = new JavaScriptSerializer { MaxJsonLength = MaximumLength, RecursionLimit = 4 };
        // The strict UTF-8 decoder throws on invalid byte sequences instead of substituting
        // replacement characters.
        var raw = serializer.Deserialize<UpdateManifest>(new UTF8Encoding(false, true).GetString(bytes));
        // Exactly three dotted parts with no leading zeros, e.g. "1.4.2" passes but "01.4.2" and
        // "1.4" fail. The regex allows up to 999.999.99999, so the numeric checks then reject
        // values above the Windows Installer ProductVersion limits of 255.255.65535.
        if (raw == null || !Regex.IsMatch(raw.version ?? "", @"\A(?:0|[1-9][0-9]{0,2})\.(?:0|[1-9][0-9]{0,2})\.(?:0|[1-9][0-9]{0,4})\z")
            || raw.Version.Major > 255 || raw.Version.Minor > 255 || raw.Version.Build > 65535
            || raw.size < 1 || raw.size > MaximumPackageSize
            || !Regex.IsMatch(raw.sha256 ?? "", @"\A[0-9A-Fa-f]{64}\z")) throw new InvalidDataException("The update manifest contains invalid release information.");
        return raw;
    }

    internal void VerifyContents(Stream package) {
        // The hash is read from the stream's current position, so the caller must pass a freshly
        // opened stream positioned at 0.
        if (package.Length != size) throw new InvalidDataException("The installer size does not match the release.");
        using (var sha = SHA256.Create()) {
            // BitConverter yields "AB-CD-…", so removing the dashes gives 64 hex characters,
            // compared without regard to case because the manifest may use either.
            string actual = BitConverter.ToString(sha.ComputeHash(package)).Replace("-", "");
            if (!string.Equals(actual, sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The installer checksum does not match the release.");
        }
    }
}

internal sealed class InstalledRelease {
    internal const string AppName = "Salt UI.exe";
    internal const string UpdaterName = "Salt UI Updater.exe";
    private const string InstallerKey = @"Software\Lorvera\Salt UI\Installer";
    internal string AppPath { get; private set; }
    internal Version Version { get; private set; }

    internal static InstalledRelease Find() {
        // The 64-bit registry view is read even from a 32-bit process.
        using (var hive = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
        using (var key = hive.OpenSubKey(InstallerKey)) {
            Version version;
            Guid product;
            // InstalledVersion and ProductCode must both parse, and the product code is passed in
            // braced uppercase form. Any product state other than 5 yields null.
            if (key == null || !Version.TryParse(key.GetValue("InstalledVersion") as string, out version)
                || !Guid.TryParse(key.GetValue("ProductCode") as string, out product)
                || MsiQueryProductState(product.ToString("B").ToUpperInvariant()) != 5) return null;
            string location = key.GetValue("InstallLocation") as string;
            // A relative location is refused so it can never resolve against the current
            // directory.
            if (string.IsNullOrEmpty(location) || !Path.IsPathRooted(location)) return null;
            string app = Path.GetFullPath(Path.Combine(location, AppName));
            return File.Exists(app) ? new InstalledRelease { AppPath = app, Version = version } : null;
        }
    }

    internal static Version RunningVersion { get { return new Version(Assembly.GetExecutingAssembly().GetName().Version.ToString(3)); } }

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern int MsiQueryProductState(string product);
}

internal static class UpdatePackage {
    private static readonly Guid TrustAction = new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
    /// <summary>
    /// Compared with the package's UpgradeCode property in VerifyInstaller.
    /// </summary>
    private static readonly Guid UpgradeCode = new Guid("8cc799f5-46aa-4515-b17a-b5608f88faa7");

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);
    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern IntPtr WTHelperProvDataFromStateData(IntPtr state);
    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr data, uint index, [MarshalAs(UnmanagedType.Bool)] bool counterSigner, uint counterSignerIndex);
    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern IntPtr WTHelperGetProvCertFromChain(IntPtr signer, uint index);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiOpenDatabase(string path, IntPtr mode, out uint database);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiDatabaseOpenView(uint database, string query, out uint view);
    [DllImport("msi.dll")]
    private static extern uint MsiViewExecute(uint view, uint record);
    [DllImport("msi.dll")]
    private static extern uint MsiViewFetch(uint view, out uint record);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiRecordGetString(uint record, uint field, StringBuilder value, ref uint length);
    [DllImport("msi.dll")]
    private static extern uint MsiCreateRecord(uint fields);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiRecordSetString(uint record, uint field, string value);
    [DllImport("msi.dll")]
    private static extern uint MsiCloseHandle(uint handle);

    /// <summary>
    /// These structs mirror the native WinTrust layouts, and each Size field is set to the
    /// marshalled size the native side expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct TrustFile { public uint Size; [MarshalAs(UnmanagedType.LPWStr)] public string Path; public IntPtr File; public IntPtr KnownSubject; }
    [StructLayout(LayoutKind.Sequential)]
    private struct TrustData {
        public uint Size; public IntPtr PolicyData; public IntPtr SipData; public uint UIChoice; public uint RevocationChecks;
        public uint UnionChoice; public IntPtr File; public uint StateAction; public IntPtr StateData; public IntPtr URL;
        public uint ProviderFlags; public uint UIContext; public IntPtr SignatureSettings;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct ProviderCertificate { public uint Size; public IntPtr Context; }

    /// <summary>
    /// Returns the signing certificate's subject as Base64 of its raw encoded bytes, so callers
    /// compare exact bytes rather than a display string.
    /// </summary>
    internal static string VerifiedPublisher(string path) {
        // The handle opened with FileShare.Read stays open for the whole check and denies writers
        // while the signature is verified.
        using (File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
            var file = new TrustFile { Size = (uint)Marshal.SizeOf(typeof(TrustFile)), Path = path };
            IntPtr fileData = Marshal.AllocHGlobal((int)file.Size);
            try {
                // The unmanaged copy of Path made here is released by DestroyStructure in the
                // outer finally.
                Marshal.StructureToPtr(file, fileData, false);
                var data = new TrustData {
                    Size = (uint)Marshal.SizeOf(typeof(TrustData)), UIChoice = 2, UnionChoice = 1, File = fileData,
                    StateAction = 1, ProviderFlags = 0x00002000 | 0x00000080
                };
                Guid action = TrustAction;
                try {
                    if (WinVerifyTrust(new IntPtr(-1), ref action, ref data) != 0) throw new InvalidDataException("Windows could not verify the code signature on " + Path.GetFileName(path) + ".");
                    IntPtr state = WTHelperProvDataFromStateData(data.StateData);
                    // Each step is skipped when the previous one gave no pointer. Index 0 takes
                    // the first signer and that signer's first chain certificate.
                    IntPtr signer = state == IntPtr.Zero ? IntPtr.Zero : WTHelperGetProvSignerFromChain(state, 0, false, 0);
                    IntPtr providerCertificate = signer == IntPtr.Zero ? IntPtr.Zero : WTHelperGetProvCertFromChain(signer, 0);
                    if (providerCertificate == IntPtr.Zero) throw new InvalidDataException("The signature has no verified publisher.");
                    var certificate = (ProviderCertificate)Marshal.PtrToStructure(providerCertificate, typeof(ProviderCertificate));
                    using (var publisher = new System.Security.Cryptography.X509Certificates.X509Certificate2(certificate.Context)) return Convert.ToBase64String(publisher.SubjectName.RawData);
                } finally {
                    // The closing call runs on every path that received state data, including
                    // after a throw.
                    if (data.StateData != IntPtr.Zero) { data.StateAction = 2; WinVerifyTrust(new IntPtr(-1), ref action, ref data); }
                }
            } finally { Marshal.DestroyStructure(fileData, typeof(TrustFile)); Marshal.FreeHGlobal(fileData); }
        }
    }

    /// <summary>
    /// Compared ordinally, so any byte difference in the subject rejects the file.
    /// </summary>
    internal static void RequirePublisher(string path, string expectedPublisher) {
        if (!string.Equals(VerifiedPublisher(path), expectedPublisher, StringComparison.Ordinal)) throw new InvalidDataException("The update publisher differs from the installed publisher.");
    }

    /// <summary>
    /// Each check throws, so the signature and package properties are read only after size and hash
    /// match. The stream must be at position 0.
    /// </summary>
    internal static void Verify(string path, Stream data, UpdateManifest manifest, string publisher) {
        manifest.VerifyContents(data);
        RequirePublisher(path, publisher);
        VerifyInstaller(path, manifest.Version);
    }

    /// <summary>
    /// Requires the exact product name, the fixed upgrade code, a ProductVersion equal to the
    /// manifest's three-part version and an empty or absent ALLUSERS, which marks a per-user
    /// package.
    /// </summary>
    internal static void VerifyInstaller(string path, Version version) {
        uint database;
        if (MsiOpenDatabase(path, IntPtr.Zero, out database) != 0) throw new InvalidDataException("The download is not a readable Windows Installer package.");
        try {
            Guid upgradeCode;
            if (ReadProperty(database, "ProductName") != "Salt UI" || !Guid.TryParse(ReadProperty(database, "UpgradeCode"), out upgradeCode)
                || upgradeCode != UpgradeCode || ReadProperty(database, "ProductVersion") != version.ToString(3)
                || !string.IsNullOrEmpty(ReadProperty(database, "ALLUSERS"))) throw new InvalidDataException("The installer does not match the expected Salt UI per-user release.");
        } finally { MsiCloseHandle(database); }
    }

    /// <summary>
    /// Uses a parameterised query, so the property name is never spliced into the SQL text.
    /// </summary>
    private static string ReadProperty(uint database, string name) {
        uint view; string query = "SELECT `Value` FROM `Property` WHERE `Property` = ?";
        if (MsiDatabaseOpenView(database, query, out view) != 0) throw new InvalidDataException("The installer properties could not be opened.");
        try {
            uint parameters = MsiCreateRecord(1);
            try {
                if (parameters == 0 || MsiRecordSetString(parameters, 1, name) != 0 || MsiViewExecute(view, parameters) != 0) throw new InvalidDataException("The installer properties could not be read.");
            } finally { if (parameters != 0) MsiCloseHandle(parameters); }
            uint record; uint fetch = MsiViewFetch(view, out record);
            // A fetch result of 259 is treated as an absent property and returns "", so a missing
            // ALLUSERS and an empty one pass alike.
            if (fetch == 259) return "";
            if (fetch != 0) throw new InvalidDataException("The installer properties could not be read.");
            try {
                // Capacity is 256 characters. The length is passed in as the buffer size, and any
                // nonzero result throws.
                var value = new StringBuilder(256); uint length = (uint)value.Capacity;
                if (MsiRecordGetString(record, 1, value, ref length) != 0) throw new InvalidDataException("The installer property has an invalid value.");
                return value.ToString();
            } finally { MsiCloseHandle(record); }
        } finally { MsiCloseHandle(view); }
    }
}

/// <summary>
/// Jobs live at state\windows-updates\&lt;32-hex-digit GUID&gt;, and one result.txt directly under
/// windows-updates is shared by all jobs.
/// </summary>
internal static class UpdateJob {
    internal const string DirectoryName = "windows-updates";
    internal const string ManifestName = "stable.json";
    private const string ResultName = "result.txt";

    internal static string NewDirectory(string state) {
        // The "N" format gives 32 hex digits without dashes, the only form IsJob accepts.
        string path = Path.Combine(state, DirectoryName, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Directories that are, or sit under, reparse points are not treated as jobs, so cleanup never
    /// follows a junction or symbolic link.
    /// </summary>
    internal static bool IsJob(DirectoryInfo directory) {
        Guid ignored;
        return directory.Parent != null && directory.Parent.Name == DirectoryName && Guid.TryParseExact(directory.Name, "N", out ignored)
            && (directory.Attributes & FileAttributes.ReparsePoint) == 0
            && (directory.Parent.Attributes & FileAttributes.ReparsePoint) == 0;
    }

    internal static void Clean(string path) {
        try {
            var directory = new DirectoryInfo(path);
            if (!directory.Exists || !IsJob(directory)) return;
            foreach (FileInfo file in directory.EnumerateFiles()) {
                // Only the manifest, the updater and names shaped like a package are deleted, so
                // any other file keeps the directory from being removed.
                if (file.Name == ManifestName || file.Name == InstalledRelease.UpdaterName || Regex.IsMatch(file.Name, @"\ASalt-UI-[0-9]+\.[0-9]+\.[0-9]+-Windows-x64\.msi\z")) {
                    try { file.Delete(); } catch (IOException) {} catch (UnauthorizedAccessException) {}
                }
            }
            if (Directory.GetFileSystemEntries(path).Length == 0) directory.Delete();
        } catch (IOException) {} catch (UnauthorizedAccessException) {}
    }

    internal static void CleanOld(string state) {
        try {
            var root = new DirectoryInfo(Path.Combine(state, DirectoryName));
            // A job last written more than a day ago is cleaned, e.g. one written 25 hours ago.
            // Newer jobs are left alone.
            if (root.Exists && (root.Attributes & FileAttributes.ReparsePoint) == 0)
                foreach (DirectoryInfo job in root.EnumerateDirectories()) if (job.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-1)) Clean(job.FullName);
        } catch (IOException) {} catch (UnauthorizedAccessException) {}
    }

    internal static string ReadFailure(string state) {
        try {
            string path = Path.Combine(state, DirectoryName, ResultName);
            var info = new FileInfo(path);
            // Files of 4096 bytes or more are ignored and yield null.
            if (info.Exists && info.Length < 4096) return File.ReadAllText(path);
        } catch (IOException) {} catch (UnauthorizedAccessException) {}
        return null;
    }

    internal static void WriteFailure(string state, string message) {
        try {
            // Overwrites any earlier message. I/O and permission failures are swallowed so
            // reporting never throws.
            File.WriteAllText(Path.Combine(state, DirectoryName, ResultName), message);
        } catch (IOException) {} catch (UnauthorizedAccessException) {}
    }

    internal static void ClearFailure(string state) {
        try {
            File.Delete(Path.Combine(state, DirectoryName, ResultName));
        } catch (IOException) {} catch (UnauthorizedAccessException) {}
    }
}

internal static class UpdateInstaller {
    private static int Main(string[] args) {
        int parentId;
        // Expects a positive parent process id and either "restart" or "close". Anything else
        // returns 1 without touching state.
        if (args.Length != 2 || !int.TryParse(args[0], out parentId) || parentId <= 0 || (args[1] != "restart" && args[1] != "close")) return 1;
        string currentPath = Assembly.GetExecutingAssembly().Location;
        var job = new DirectoryInfo(Path.GetDirectoryName(currentPath));
        // The updater must run from a job directory, whose grandparent is then the state
        // directory.
        if (!UpdateJob.IsJob(job)) return 1;
        string state = job.Parent.Parent.FullName;
        string foregroundApp = null;
        bool restart = args[1] == "restart";
        // Stays 1 until Install returns, so failures before installing report 1.
        int exitCode = 1;
        try {
            WaitForClose(parentId);
            // FileMode.Open throws if the lock file is missing, and FileShare.None holds it
            // exclusively until installing and checking are done.
            using (FileStream installerGate = File.Open(Path.Combine(state, "desktop.lock"), FileMode.Open, FileAccess.ReadWrite, FileShare.None)) {
                var installed = InstalledRelease.Find();
                // The registered version must equal this updater's own assembly version.
                if (installed == null || installed.Version != InstalledRelease.RunningVersion) throw new InvalidDataException("This update was prepared for a different installed version.");
                string publisher = UpdatePackage.VerifiedPublisher(installed.AppPath);
                // The publisher is taken from the installed app, and the running updater must be
                // signed by the same subject.
                UpdatePackage.RequirePublisher(currentPath, publisher);
                if (restart) foregroundApp = installed.AppPath;

                string manifestPath = Path.Combine(job.FullName, UpdateJob.ManifestName);
                UpdateManifest manifest;
                using (var manifestStream = File.Open(manifestPath, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                    // The length is checked before the cast to int and the read.
                    if (manifestStream.Length < 1 || manifestStream.Length > UpdateManifest.MaximumLength) throw new InvalidDataException("The update manifest has an invalid size.");
                    using (var manifestReader = new BinaryReader(manifestStream)) manifest = UpdateManifest.Read(manifestReader.ReadBytes((int)manifestStream.Length));
                }
                // Equal or older versions are refused, e.g. manifest 1.4.2 with 1.4.2 installed.
                if (manifest.Version <= installed.Version) throw new InvalidDataException("The update is no longer newer than the installed release.");
                string packagePath = Path.Combine(job.FullName, manifest.FileName);
                // The package stays open with FileShare.Read from verifying through installing, so
                // other processes cannot write it in between.
                using (FileStream package = File.Open(packagePath, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                    UpdatePackage.Verify(packagePath, package, manifest, publisher);
                    exitCode = Install(packagePath, Path.GetDirectoryName(installed.AppPath));
                }
                // The message reports success pending restart. The app is not reopened and 3010 is
                // returned.
                if (exitCode == 3010) {
                    foregroundApp = null;
                    UpdateJob.WriteFailure(state, "The update is installed. Restart Windows to finish it.");
                } else if (exitCode == 0) {
                    // The registry is read again: the version must equal the manifest's, the path
                    // must be unchanged, and the new executable must carry the same publisher.
                    var verified = InstalledRelease.Find();
                    if (verified == null || verified.Version != manifest.Version || !string.Equals(verified.AppPath, installed.AppPath, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Windows Installer did not register the expected new Salt UI version.");
                    UpdatePackage.RequirePublisher(verified.AppPath, publisher);
                    UpdateJob.ClearFailure(state);
                } else {
                    throw new InvalidOperationException("Windows Installer returned error " + exitCode + ".");
                }
            }
        } catch (Exception error) {
            // Only a successful install whose later checks failed is turned into 1 without
            // reopening. A nonzero installer code is kept, e.g. 1603 is returned and a requested
            // restart still reopens the installed app.
            if (exitCode == 0) { exitCode = 1; foregroundApp = null; }
            UpdateJob.WriteFailure(state, "Salt UI could not finish the update. " + error.Message);
        } finally {
            // Runs on every path, successful or not.
            UpdateJob.Clean(job.FullName);
        }
        if (foregroundApp != null) {
            try {
                // Starts the executable directly from its own folder without the shell.
                var info = new ProcessStartInfo(foregroundApp) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(foregroundApp) };
                using (Process.Start(info)) { }
            } catch (Exception error) {
                UpdateJob.WriteFailure(state, "Reopen Salt UI from the Start menu. " + error.Message);
                return 1;
            }
        }
        return exitCode;
    }

    /// <summary>
    /// Waits up to 30 seconds. The thrown IOException reaches Main's catch, while an
    /// ArgumentException from a process that has already exited means there is nothing to wait for.
    /// </summary>
    private static void WaitForClose(int parentId) {
        try {
            using (Process parent = Process.GetProcessById(parentId)) if (!parent.WaitForExit(30000)) throw new IOException("Salt UI is still open.");
        } catch (ArgumentException) {
        }
    }

    private static int Install(string package, string directory) {
        // A trailing backslash would escape the closing quote, and "C:\dir\." names the same
        // directory.
        if (directory.EndsWith("\\", StringComparison.Ordinal)) directory += ".";
        string arguments = "/i \"" + package + "\" /quiet /norestart INSTALLFOLDER=\"" + directory + "\"";
        // msiexec is started by its full system path rather than found on the search path.
        var info = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msiexec.exe"), arguments) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Environment.SystemDirectory, WindowStyle = ProcessWindowStyle.Hidden };
        using (var process = Process.Start(info)) {
            // Waits with no time limit.
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
