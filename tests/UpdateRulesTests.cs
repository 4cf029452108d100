/*
 * Exercises the update rules directly on the app's own types: manifest parsing and content checks,
 * the shape and cleanup of job folders, the failure note, and the capped download. Manifests are
 * built as JSON text by plain concatenation. Job folders are made under fresh temporary state
 * folders. Downloads go against a one-shot HttpListener on loopback. Holding makes one staged file
 * immutable with chattr, so the cleanup tests can see how a file that can't be deleted is handled.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

/// <summary>
/// The rules that the update check, download and updater rest on, run on the app's copies.
/// </summary>
public class UpdateRulesTests
{
    /// <summary>
    /// The hash is the uppercase hex SHA-256 of these bytes, because BitConverter prints uppercase
    /// pairs joined by hyphens and those hyphens are removed.
    /// </summary>
    private static readonly byte[] Package = Encoding.ASCII.GetBytes("package bytes");
    private static readonly string PackageHash = BitConverter
        .ToString(SHA256.Create().ComputeHash(Package))
        .Replace("-", "");

    private static byte[] Manifest(string version, long size, string sha256)
    {
        return Encoding.UTF8.GetBytes(
            "{\"version\":\"" + version + "\",\"size\":" + size + ",\"sha256\":\"" + sha256 + "\"}"
        );
    }

    [Fact]
    public void ManifestReadAcceptsTheLargestRelease()
    {
        // Each version part sits at its largest accepted value (255, 255, 65535), the size equals
        // MaximumPackageSize, and the hash is lowercase, so Read must accept a lowercase hash.
        UpdateManifest manifest = UpdateManifest.Read(
            Manifest("255.255.65535", UpdateManifest.MaximumPackageSize, PackageHash.ToLowerInvariant())
        );
        Assert.Equal(new Version(255, 255, 65535), manifest.Version);
        // The package file name is expected to be built from the parsed version.
        Assert.Equal("Salt-UI-255.255.65535-Windows-x64.msi", manifest.FileName);
    }

    /// <summary>
    /// The refused cases are: too few or too many version parts, a leading zero in a part, one part
    /// past its limit, a size of zero, and a size one byte past 512 MiB (536870913).
    /// </summary>
    [Theory]
    [InlineData("1.2", 1)]
    [InlineData("1.2.3.4", 1)]
    [InlineData("01.2.3", 1)]
    [InlineData("1.2.03", 1)]
    [InlineData("256.0.0", 1)]
    [InlineData("0.256.0", 1)]
    [InlineData("0.0.65536", 1)]
    [InlineData("1.2.3", 0)]
    [InlineData("1.2.3", 512L * 1024 * 1024 + 1)]
    public void ManifestReadRefusesInvalidReleaseInformation(string version, long size)
    {
        Assert.Throws<InvalidDataException>(() => UpdateManifest.Read(Manifest(version, size, PackageHash)));
    }

    [Fact]
    public void ManifestReadRefusesBadHashesSizesAndEncodings()
    {
        // A hash one character short (63) and then a hash of the right length with the non-hex
        // letter g must both be refused.
        Assert.Throws<InvalidDataException>(() => UpdateManifest.Read(Manifest("1.2.3", 1, PackageHash.Substring(1))));
        Assert.Throws<InvalidDataException>(() => UpdateManifest.Read(Manifest("1.2.3", 1, "g" + PackageHash.Substring(1))));
        Assert.Throws<InvalidDataException>(() => UpdateManifest.Read(new byte[0]));
        // The JSON stays valid when trailing spaces are added, so taking 4097 bytes shows the
        // refusal comes from the 4096-byte cap alone.
        byte[] padded = Manifest("1.2.3", 1, PackageHash).Concat(Enumerable.Repeat((byte)' ', 4096)).ToArray();
        Assert.Throws<InvalidDataException>(() => UpdateManifest.Read(padded.Take(4097).ToArray()));
        byte[] invalid = Manifest("1.2.3", 1, PackageHash);
        // The byte at Length - 2 is the closing quote of the hash. Setting it to 0xff makes the
        // bytes invalid UTF-8, and Read is expected to throw DecoderFallbackException rather than
        // skip the byte.
        invalid[invalid.Length - 2] = 0xff;
        Assert.Throws<DecoderFallbackException>(() => UpdateManifest.Read(invalid));
    }

    [Fact]
    public void VerifyContentsChecksLengthAndHash()
    {
        UpdateManifest manifest = UpdateManifest.Read(Manifest("1.2.3", Package.Length, PackageHash.ToLowerInvariant()));
        manifest.VerifyContents(new MemoryStream(Package));
        // The same content passes against both a lowercase and an uppercase hash.
        UpdateManifest.Read(Manifest("1.2.3", Package.Length, PackageHash)).VerifyContents(new MemoryStream(Package));
        // A stream one byte short fails on length. Flipping the low bit of the first byte keeps
        // the length but fails on the hash.
        Assert.Throws<InvalidDataException>(() => manifest.VerifyContents(new MemoryStream(Package, 1, Package.Length - 1)));
        byte[] changed = (byte[])Package.Clone();
        changed[0] ^= 1;
        Assert.Throws<InvalidDataException>(() => manifest.VerifyContents(new MemoryStream(changed)));
    }

    [Fact]
    public void JobFoldersHaveOneShape()
    {
        string state = Programs.TempDirectory();
        Assert.True(UpdateJob.IsJob(new DirectoryInfo(UpdateJob.NewDirectory(state))));
        // A GUID in its hyphenated form under windows-updates is refused, and so is a hyphen-free
        // GUID under another parent folder.
        Assert.False(UpdateJob.IsJob(new DirectoryInfo(Path.Combine(state, "windows-updates", Guid.NewGuid().ToString()))));
        Assert.False(UpdateJob.IsJob(new DirectoryInfo(Path.Combine(state, "other", Guid.NewGuid().ToString("N")))));
    }

    private static string StagedJob(string state, params string[] extra)
    {
        string job = UpdateJob.NewDirectory(state);
        // Each file holds its own name as text, so every staged job starts with three known files
        // plus any extras.
        foreach (string name in new[] { "stable.json", "Salt UI Updater.exe", "Salt-UI-1.2.3-Windows-x64.msi" }.Concat(extra))
            File.WriteAllText(Path.Combine(job, name), name);
        return job;
    }

    [Fact]
    public void CleanRemovesOnlyKnownFilesAndAnEmptyJobFolder()
    {
        string state = Programs.TempDirectory();
        string job = StagedJob(state);
        // notes.txt and a package name with a two-part version are extras that Clean is expected
        // to leave in place.
        string kept = StagedJob(state, "notes.txt", "Salt-UI-1.2-Windows-x64.msi");
        // This folder's name has no job shape, so its stable.json must survive Clean.
        string other = Path.Combine(state, "windows-updates", "other");
        Directory.CreateDirectory(other);
        File.WriteAllText(Path.Combine(other, "stable.json"), "");
        UpdateJob.Clean(job);
        UpdateJob.Clean(kept);
        UpdateJob.Clean(other);
        string locked = StagedJob(state);
        // Clean must not throw while one file can't be deleted. It removes the other files and
        // keeps the folder, because the folder is not empty.
        string held = Programs.Holding(locked, () => UpdateJob.Clean(locked));
        Assert.False(Directory.Exists(job));
        Assert.Equal(new[] { held }, Directory.GetFiles(locked));
        // Ordinal order puts "Salt-UI-…" before "notes.txt" because 'S' (83) sorts below 'n'
        // (110).
        Assert.Equal(
            new[] { "Salt-UI-1.2-Windows-x64.msi", "notes.txt" },
            Directory.GetFiles(kept).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal)
        );
        Assert.True(File.Exists(Path.Combine(other, "stable.json")));
    }

    [Fact]
    public void CleanOldRemovesJobsOlderThanADay()
    {
        string state = Programs.TempDirectory();
        string old = StagedJob(state);
        string recent = StagedJob(state);
        // Thirty hours and twenty hours sit on either side of the one-day limit. The recent job
        // keeps all three of its staged files.
        Directory.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddHours(-30));
        Directory.SetLastWriteTimeUtc(recent, DateTime.UtcNow.AddHours(-20));
        UpdateJob.CleanOld(state);
        Assert.False(Directory.Exists(old));
        Assert.Equal(3, Directory.GetFiles(recent).Length);
    }

    [Fact]
    public void FailureNoteIsWrittenReadAndCleared()
    {
        string state = Programs.TempDirectory();
        // NewDirectory is called first so that windows-updates exists before the note is written.
        UpdateJob.NewDirectory(state);
        UpdateJob.WriteFailure(state, "The update failed.");
        Assert.Equal("The update failed.", UpdateJob.ReadFailure(state));
        UpdateJob.WriteFailure(state, new string('x', 4095));
        Assert.Equal(4095, UpdateJob.ReadFailure(state).Length);
        // A 4095-character note reads back whole, but a 4096-character note reads back as null.
        UpdateJob.WriteFailure(state, new string('x', 4096));
        Assert.Null(UpdateJob.ReadFailure(state));
        UpdateJob.ClearFailure(state);
        Assert.False(File.Exists(Path.Combine(state, "windows-updates", "result.txt")));
        Assert.Null(UpdateJob.ReadFailure(state));
    }

    /// <summary>
    /// Serves one answer on 127.0.0.1 and fetches it with a cap of 4096 bytes into output.
    /// </summary>
    private static async Task Fetch(Action<HttpListenerResponse> answer, MemoryStream output)
    {
        // Binding port 0 makes the OS pick a free port. The probe is stopped so HttpListener can
        // take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        string address = "http://127.0.0.1:" + port + "/";
        using (var listener = new HttpListener())
        using (var client = new HttpClient())
        {
            listener.Prefixes.Add(address);
            listener.Start();
            // The listener answers exactly one request. Errors raised when the client drops the
            // connection early are swallowed.
            Task served = listener.GetContextAsync().ContinueWith(context =>
            {
                try
                {
                    answer(context.Result.Response);
                    context.Result.Response.Close();
                }
                catch (HttpListenerException) { }
                catch (IOException) { }
            });
            try
            {
                await WindowsUpdates.Fetch(client, new Uri(address + "stable.json"), output, 4096, CancellationToken.None);
            }
            finally
            {
                // Waiting up to five seconds lets the answer finish before the listener and client
                // are disposed.
                await Task.WhenAny(served, Task.Delay(5000));
            }
        }
    }

    private static void Write(HttpListenerResponse response, int length)
    {
        response.OutputStream.Write(new byte[length], 0, length);
    }

    [Fact]
    public async Task FetchCopiesABodyWithinTheCapWhole()
    {
        var output = new MemoryStream();
        await Fetch(response => { response.ContentLength64 = 4096; Write(response, 4096); }, output);
        Assert.Equal(4096, output.Length);
    }

    [Fact]
    public async Task FetchRefusesOversizedAndFailedAnswers()
    {
        var output = new MemoryStream();
        // A declared length of 4097 is refused and nothing reaches output.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            Fetch(response => { response.ContentLength64 = 4097; Write(response, 4097); }, output));
        Assert.Equal(0, output.Length);
        // A chunked body has no declared length, so 6000 bytes must be stopped while streaming,
        // leaving at most 4096 bytes in output.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            Fetch(response => { response.SendChunked = true; Write(response, 3000); Write(response, 3000); }, output));
        Assert.True(output.Length <= 4096);
        await Assert.ThrowsAsync<HttpRequestException>(() => Fetch(response => response.StatusCode = 404, new MemoryStream()));
    }
}
