/*
 * Validates a downloaded update before it is installed, finds the installed per-user copy, and
 * tidies the temporary job folders the update uses. UpdateManifest.Read accepts a small JSON
 * release description, and UpdatePackage.Verify checks the downloaded package against it in a
 * fixed order: size and checksum, then the code-signing publisher, then the package's own
 * properties. InstalledRelease reads the registry entry of the current install. UpdateJob owns the
 * windows-updates folder under a state directory: one randomly named folder per job, plus a
 * result.txt failure note beside them.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32;

/// <summary>
/// JavaScriptSerializer fills the public settable properties; the internal members are derived from
/// them and are only meaningful after Read has accepted the values.
/// </summary>
internal sealed class UpdateManifest {
    internal const int MaximumLength = 4096;
    /// <summary>
    /// 512 MiB, the largest package size a manifest may claim.
    /// </summary>
    internal const long MaximumPackageSize = 512L * 1024 * 1024;
    public string version { get; set; }
    public long size { get; set; }
    public string sha256 { get; set; }
    /// <summary>
    /// Parsed again on every access; Read's checks guarantee it parses.
    /// </summary>
    internal Version Version { get { return Version.Parse(version); } }
    /// <summary>
    /// For version "1.4.2" this gives "Salt-UI-1.4.2-Windows-x64.msi", a name that
    /// UpdateJob.Clean's pattern recognises.
    /// </summary>
    internal string FileName { get { return "Salt-UI-" + version + "-Windows-x64.msi"; } }

    internal static UpdateManifest Read(byte[] bytes) {
        if (bytes.Length == 0 || bytes.Length > MaximumLength) {
            throw new InvalidDataException("The update manifest has an invalid size.");
        }
        // MaxJsonLength repeats the byte cap, and RecursionLimit 4 rejects anything nested deeper
        // than a flat object needs.
        var serializer = new JavaScriptSerializer { MaxJsonLength = MaximumLength, RecursionLimit = 4 };
        // The strict UTF-8 decoder throws on invalid bytes instead of substituting characters.
        var manifest = serializer.Deserialize<UpdateManifest>(new UTF8Encoding(false, true).GetString(bytes));
        // The version must be three parts with no leading zeros: "1.2.30" passes, while "01.2.3"
        // and "1.2" fail the pattern. "256.0.0" passes the pattern but fails the Major check, so
        // each part is capped at 255, 255 and 65535.
        if (manifest == null ||
            !Regex.IsMatch(manifest.version ?? "", @"\A(?:0|[1-9][0-9]{0,2})\.(?:0|[1-9][0-9]{0,2})\.(?:0|[1-9][0-9]{0,4})\z") ||
            manifest.Version.Major > 255 || manifest.Version.Minor > 255 || manifest.Version.Build > 65535 ||
            manifest.size < 1 || manifest.size > MaximumPackageSize ||
            !Regex.IsMatch(manifest.sha256 ?? "", @"\A[0-9A-Fa-f]{64}\z")) {
            throw new InvalidDataException("The update manifest contains invalid release information.");
        }
        return manifest;
    }

    /// <summary>
    /// ComputeHash reads from the stream's current position, but the length check covers the whole
    /// stream, so the caller must pass the stream positioned at its start.
    /// </summary>
    internal void VerifyContents(Stream package) {
        if (package.Length != size) {
            throw new InvalidDataException("The installer size does not match the release.");
        }
        using (var hash = SHA256.Create()) {
            // BitConverter gives "AB-CD-…"; once the dashes are removed, the 64 hex characters are
            // compared without regard to case, matching either case allowed by Read.
            string actual = BitConverter.ToString(hash.ComputeHash(package)).Replace("-", "");
            if (!string.Equals(actual, sha256, StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("The installer checksum does not match the release.");
            }
        }
    }
}

internal sealed class InstalledRelease {
    internal const string AppName = "Salt UI.exe";
    internal const string UpdaterName = "Salt UI Updater.exe";
    private const string InstallerKey = @"Software\Lorvera\Salt UI\Installer";
    internal string AppPath { get; private set; }
    internal Version Version { get; private set; }

    /// <summary>
    /// Returns null unless every registry value is present and parses, Windows Installer reports
    /// the product in state 5, and the application file exists in the recorded folder.
    /// </summary>
    internal static InstalledRelease Find() {
        // Always opens the 64-bit view of HKCU, whatever the bitness of the running process.
        using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
        using (var key = baseKey.OpenSubKey(InstallerKey)) {
            Version version; Guid product;
            if (key == null || !Version.TryParse(key.GetValue("InstalledVersion") as string, out version) ||
                !Guid.TryParse(key.GetValue("ProductCode") as string, out product) ||
                MsiQueryProductState(product.ToString("B").ToUpperInvariant()) != 5) return null;
            string directory = key.GetValue("InstallLocation") as string;
            // A relative location is rejected so the path cannot resolve against the current
            // directory.
            if (string.IsNullOrEmpty(directory) || !Path.IsPathRooted(directory)) return null;
            string path = Path.GetFullPath(Path.Combine(directory, AppName));
            return File.Exists(path) ? new InstalledRelease { AppPath = path, Version = version } : null;
        }
    }

    internal static Version RunningVersion {
        get { return new Version(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3)); }
    }

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern int MsiQueryProductState(string product);
}

internal static class UpdatePackage {
    private static readonly Guid TrustAction = new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
    private static readonly Guid UpgradeCode = new Guid("8cc799f5-46aa-4515-b17a-b5608f88faa7");

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);
    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern IntPtr WTHelperProvDataFromStateData(IntPtr state);
    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr data, uint index,
        [MarshalAs(UnmanagedType.Bool)] bool counterSigner, uint counterSignerIndex);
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
    private static extern uint MsiCreateRecord(uint count);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiRecordSetString(uint record, uint field, string value);
    [DllImport("msi.dll")]
    private static extern uint MsiCloseHandle(uint handle);

    /// <summary>
    /// Returns the Base64 of the raw subject name of the first certificate of the first signer,
    /// after WinVerifyTrust accepts the file.
    /// </summary>
    internal static string VerifiedPublisher(string path) {
        // The open stream, shared for reading only, stops other processes writing the file while
        // its signature is checked.
        using (var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
        var file = new TrustFile { Size = (uint)Marshal.SizeOf(typeof(TrustFile)), Path = path };
        IntPtr fileData = Marshal.AllocHGlobal((int)file.Size);
        try {
            // StructureToPtr makes a native copy of Path; DestroyStructure in the outer finally
            // frees it before FreeHGlobal releases the block.
            Marshal.StructureToPtr(file, fileData, false);
            // StateAction 1 leaves provider state in StateData, and the helper lookups below read
            // the signer from it.
            var data = new TrustData {
                Size = (uint)Marshal.SizeOf(typeof(TrustData)), UIChoice = 2, UnionChoice = 1,
                File = fileData, StateAction = 1, ProviderFlags = 0x0080 | 0x2000
            };
            Guid action = TrustAction;
            try {
                // Any nonzero result, whatever the reason, counts as failure.
                if (WinVerifyTrust(new IntPtr(-1), ref action, ref data) != 0)
                    throw new InvalidDataException("Windows could not verify the code signature on " + Path.GetFileName(path) + ".");
                IntPtr provider = WTHelperProvDataFromStateData(data.StateData);
                // Each lookup runs only if the previous one returned a pointer, so one zero result
                // anywhere ends in the exception below.
                IntPtr signer = provider == IntPtr.Zero ? IntPtr.Zero : WTHelperGetProvSignerFromChain(provider, 0, false, 0);
                IntPtr chain = signer == IntPtr.Zero ? IntPtr.Zero : WTHelperGetProvCertFromChain(signer, 0);
                if (chain == IntPtr.Zero) throw new InvalidDataException("The signature has no verified publisher.");
                var item = (ProviderCertificate)Marshal.PtrToStructure(chain, typeof(ProviderCertificate));
                using (var certificate = new X509Certificate2(item.Context)) {
                    // The whole subject name is compared, so a certificate renewed with identical
                    // subject fields still matches, while any changed field does not.
                    return Convert.ToBase64String(certificate.SubjectName.RawData);
                }
            } finally {
                // The second call, with StateAction 2, releases the state left by the first call;
                // it runs even when reading the signer threw.
                if (data.StateData != IntPtr.Zero) {
                    data.StateAction = 2;
                    WinVerifyTrust(new IntPtr(-1), ref action, ref data);
                }
            }
        } finally {
            Marshal.DestroyStructure(fileData, typeof(TrustFile));
            Marshal.FreeHGlobal(fileData);
        }
        }
    }

    /// <summary>
    /// The comparison is exact and ordinal, so expectedPublisher must be in the same Base64 form
    /// that VerifiedPublisher returns.
    /// </summary>
    internal static void RequirePublisher(string path, string expectedPublisher) {
        if (!string.Equals(VerifiedPublisher(path), expectedPublisher, StringComparison.Ordinal))
            throw new InvalidDataException("The update publisher differs from the installed publisher.");
    }

    /// <summary>
    /// The MSI database is opened only after the bytes match the manifest and the signature matches
    /// the publisher.
    /// </summary>
    internal static void Verify(string path, Stream data, UpdateManifest manifest, string publisher) {
        manifest.VerifyContents(data);
        RequirePublisher(path, publisher);
        VerifyInstaller(path, manifest.Version);
    }

    internal static void VerifyInstaller(string path, Version version) {
        uint database;
        if (MsiOpenDatabase(path, IntPtr.Zero, out database) != 0)
            throw new InvalidDataException("The download is not a readable Windows Installer package.");
        try {
            Guid upgradeCode;
            // All properties must match: name, upgrade code, the same three-part version as the
            // manifest, and an absent or empty ALLUSERS, which marks a per-user package.
            if (ReadProperty(database, "ProductName") != "Salt UI" ||
                !Guid.TryParse(ReadProperty(database, "UpgradeCode"), out upgradeCode) ||
                upgradeCode != UpgradeCode ||
                ReadProperty(database, "ProductVersion") != version.ToString(3) ||
                !string.IsNullOrEmpty(ReadProperty(database, "ALLUSERS")))
                throw new InvalidDataException("The installer does not match the expected Salt UI per-user release.");
        } finally {
            MsiCloseHandle(database);
        }
    }

    /// <summary>
    /// Runs a parameterised query so the property name is never spliced into the SQL. A property
    /// with no row reads as an empty string.
    /// </summary>
    private static string ReadProperty(uint database, string name) {
        uint view;
        string query = "SELECT `Value` FROM `Property` WHERE `Property` = ?";
        if (MsiDatabaseOpenView(database, query, out view) != 0)
            throw new InvalidDataException("The installer properties could not be opened.");
        try {
            uint parameters = MsiCreateRecord(1);
            try {
                // The parameter record is closed whether execution succeeded or not; the view has
                // already run by then.
                if (parameters == 0 || MsiRecordSetString(parameters, 1, name) != 0 || MsiViewExecute(view, parameters) != 0)
                    throw new InvalidDataException("The installer properties could not be read.");
            } finally {
                if (parameters != 0) MsiCloseHandle(parameters);
            }
            uint record;
            uint fetched = MsiViewFetch(view, out record);
            // A fetch result of 259 is treated as no matching row and gives "", so ALLUSERS
            // missing from the table passes the check above.
            if (fetched == 259) return "";
            if (fetched != 0)
                throw new InvalidDataException("The installer properties could not be read.");
            try {
                var value = new StringBuilder(256);
                // The buffer holds 256 characters including the terminator; a longer value makes
                // the call fail, and it is reported as invalid.
                uint length = (uint)value.Capacity;
                if (MsiRecordGetString(record, 1, value, ref length) != 0)
                    throw new InvalidDataException("The installer property has an invalid value.");
                return value.ToString();
            } finally {
                MsiCloseHandle(record);
            }
        } finally {
            MsiCloseHandle(view);
        }
    }

    /// <summary>
    /// Field order and types must match the native structures exactly, because Size is taken from
    /// Marshal.SizeOf and the native code reads fields by offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct TrustFile {
        public uint Size;
        [MarshalAs(UnmanagedType.LPWStr)] public string Path;
        public IntPtr File, KnownSubject;
    }
    /// <summary>
    /// Only the first two native fields are read; Context is the certificate handle wrapped by
    /// X509Certificate2.
    /// </summary>
    private struct ProviderCertificate { public uint Size; public IntPtr Context; }
    private struct TrustData {
        public uint Size; public IntPtr PolicyData, SipData; public uint UIChoice, RevocationChecks,
            UnionChoice; public IntPtr File; public uint StateAction; public IntPtr StateData,
            URL; public uint ProviderFlags, UIContext; public IntPtr SignatureSettings;
    }
}

internal static class UpdateJob {
    internal const string DirectoryName = "windows-updates", ManifestName = "stable.json";
    private const string ResultName = "result.txt";

    internal static string NewDirectory(string state) {
        // Gives state\windows-updates\<32 hex digits>, the shape IsJob later recognises.
        string directory = Path.Combine(state, DirectoryName, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        return directory;
    }

    /// <summary>
    /// Clean acts only on folders that pass this test: a dashless GUID name directly under
    /// windows-updates, with neither folder a reparse point, so a link is never followed into
    /// another tree.
    /// </summary>
    internal static bool IsJob(DirectoryInfo directory) {
        Guid unused;
        return directory.Parent != null && directory.Parent.Name == DirectoryName &&
            Guid.TryParseExact(directory.Name, "N", out unused) &&
            (directory.Attributes & FileAttributes.ReparsePoint) == 0 &&
            (directory.Parent.Attributes & FileAttributes.ReparsePoint) == 0;
    }

    internal static void Clean(string path) {
        try {
            var directory = new DirectoryInfo(path);
            if (!directory.Exists || !IsJob(directory)) return;
            foreach (var file in directory.EnumerateFiles()) {
                // Only the manifest, the updater and installer names of the FileName shape are
                // removed; any other file is left in place.
                if (file.Name != ManifestName &&
                    file.Name != InstalledRelease.UpdaterName &&
                    !Regex.IsMatch(file.Name, @"\ASalt-UI-[0-9]+\.[0-9]+\.[0-9]+-Windows-x64\.msi\z")) continue;
                try { file.Delete(); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            // The folder is removed only once it is empty, so a locked file or an unknown file
            // keeps it.
            if (Directory.GetFileSystemEntries(path).Length == 0) directory.Delete();
        } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    internal static void CleanOld(string state) {
        try {
            var root = new DirectoryInfo(Path.Combine(state, DirectoryName));
            if (!root.Exists || (root.Attributes & FileAttributes.ReparsePoint) != 0) return;
            foreach (var directory in root.EnumerateDirectories()) {
                // A job folder written 30 hours ago is cleaned, while one written 20 hours ago is
                // kept.
                if (directory.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-1)) Clean(directory.FullName);
            }
        } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    internal static string ReadFailure(string state) {
        try {
            string path = Path.Combine(state, DirectoryName, ResultName);
            var file = new FileInfo(path);
            // The note is returned only if it is shorter than 4096 bytes; otherwise, or on any
            // read error, the result is null.
            if (file.Exists && file.Length < 4096) return File.ReadAllText(path);
        } catch (IOException) { } catch (UnauthorizedAccessException) { }
        return null;
    }

    internal static void WriteFailure(string state, string message) {
        // The note sits beside the job folders. If windows-updates does not exist, the write
        // throws an IOException and the message is silently lost.
        try { File.WriteAllText(Path.Combine(state, DirectoryName, ResultName), message); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    internal static void ClearFailure(string state) {
        // A missing windows-updates folder raises an IOException, which is ignored, so clearing
        // never fails.
        try { File.Delete(Path.Combine(state, DirectoryName, ResultName)); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

}
