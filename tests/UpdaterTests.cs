/*
 * Runs copies of Salt UI Updater.exe under mono from staged job folders, with HOME set to the
 * state folder. The tests check that wrong arguments or a folder without a job shape change
 * nothing, and that a failing job writes result.txt and removes all but the held file and
 * notes.txt.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>
/// Salt UI Updater.exe run under Mono from a copy of itself, as WindowsUpdates.Install leaves it.
/// Each run has a HOME, and so a registry, of its own.
/// </summary>
public class UpdaterTests
{
    private const string Package = "Salt-UI-1.0.1-Windows-x64.msi";

    /// <summary>
    /// Copies the updater into folder under a new state folder, beside a manifest, a package and
    /// any extra files.
    /// </summary>
    private static string Stage(string state, string folder, params string[] extra)
    {
        string job = Path.Combine(state, "windows-updates", folder);
        Directory.CreateDirectory(job);
        File.Copy(Path.Combine(Programs.AppDirectory, "Salt UI Updater.exe"), Path.Combine(job, "Salt UI Updater.exe"));
        // The size of 3 matches the three-byte "msi" text written into each package file.
        File.WriteAllText(Path.Combine(job, "stable.json"), "{\"version\":\"1.0.1\",\"size\":3,\"sha256\":\"" + new string('0', 64) + "\"}");
        foreach (string name in new[] { Package }.Concat(extra))
            File.WriteAllText(Path.Combine(job, name), "msi");
        return job;
    }

    private static int Update(string job, string arguments, string home)
    {
        return Programs.Run("mono", "\"" + Path.Combine(job, "Salt UI Updater.exe") + "\" " + arguments, home);
    }

    private static string[] Files(string state)
    {
        // Sorting the paths lets the listing taken before the runs be compared with the one taken
        // after.
        return Directory.GetFileSystemEntries(state, "*", SearchOption.AllDirectories).OrderBy(path => path).ToArray();
    }

    [Fact]
    public void AWrongStartLeavesEverythingAsItWas()
    {
        string state = Programs.TempDirectory();
        File.WriteAllText(Path.Combine(state, "desktop.lock"), "1");
        string job = Stage(state, Guid.NewGuid().ToString("N"));
        string outside = Stage(state, "pending");
        string[] before = Files(state);
        // No arguments, a missing second argument, a non-numeric or zero first argument, and an
        // unknown word must each exit with 1.
        foreach (string arguments in new[] { "", "99999999", "abc restart", "0 restart", "99999999 reopen" })
            Assert.Equal(1, Update(job, arguments, state));
        // The folder named "pending" is not job-shaped, so it is refused even with well-formed
        // arguments.
        Assert.Equal(1, Update(outside, "99999999 restart", state));
        Assert.Equal(before, Files(state));
    }

    [Theory]
    [InlineData(false, "Salt UI could not finish the update. Could not find file")]
    [InlineData(true, "Salt UI could not finish the update. This update was prepared for a different installed version.")]
    public void AStagedJobStopsAtItsFirstFailureWithANoteAndACleanFolder(bool locked, string note)
    {
        string state = Programs.TempDirectory();
        if (locked)
            File.WriteAllText(Path.Combine(state, "desktop.lock"), "1");
        string job = Stage(state, Guid.NewGuid().ToString("N"), "notes.txt");
        string other = Stage(state, Guid.NewGuid().ToString("N"));
        // A job run with "close" fails with 1, and its whole folder is removed.
        Assert.Equal(1, Update(other, "99999999 close", state));
        Assert.False(Directory.Exists(other));
        // The updater stops at its first failure while one file is immutable, and returns 1.
        string held = Programs.Holding(job, () => Assert.Equal(1, Update(job, "99999999 restart", state)));
        Assert.StartsWith(note, File.ReadAllText(Path.Combine(state, "windows-updates", "result.txt")));
        // Only the held file and notes.txt are left behind.
        Assert.Equal(new[] { held, Path.Combine(job, "notes.txt") }.OrderBy(path => path), Directory.GetFiles(job).OrderBy(path => path));
    }
}
