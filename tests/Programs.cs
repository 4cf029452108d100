using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Xunit;

/// <summary>
/// Starts the built programs under Mono, as a user would, and reads what they print.
/// </summary>
internal sealed class Programs : IDisposable
{
    internal static readonly string AppDirectory = typeof(Programs)
        .Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .Single(attribute => attribute.Key == "AppDirectory")
        .Value;

    private readonly Process process;
    private readonly BlockingCollection<string> output = new BlockingCollection<string>();
    private readonly StringBuilder error = new StringBuilder();

    internal static string TempDirectory()
    {
        string path = Path.Combine(Path.GetTempPath(), "salt-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Runs a program to its end and returns its exit code.
    /// </summary>
    internal static int Run(string file, string arguments, string home = null)
    {
        var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardError = true };
        if (home != null)
            info.EnvironmentVariables["HOME"] = home;
        using (Process process = Process.Start(info))
        {
            process.StandardError.ReadToEnd();
            Assert.True(process.WaitForExit(60000), file + " " + arguments + " did not end.");
            return process.ExitCode;
        }
    }

    /// <summary>
    /// Runs action while the first file listed in job, other than notes.txt, can't be deleted, as
    /// Windows keeps a running updater, and returns that file. Clean meets it before the others.
    /// </summary>
    internal static string Holding(string job, Action action)
    {
        string held = Directory.EnumerateFiles(job).First(path => Path.GetFileName(path) != "notes.txt");
        Assert.Equal(0, Run("chattr", "+i \"" + held + "\""));
        try
        {
            action();
        }
        finally
        {
            Run("chattr", "-i \"" + held + "\"");
        }
        return held;
    }

    /// <summary>
    /// Starts mono on a program with standard input and output redirected and the profile in state.
    /// </summary>
    internal Programs(string program, string arguments, string state)
    {
        var info = new ProcessStartInfo("mono", "\"" + program + "\" " + arguments)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        info.EnvironmentVariables["SALTSHARD_CODE_STATE_DIR"] = state;
        process = Process.Start(info);
        process.OutputDataReceived += (sender, e) =>
        {
            if (e.Data != null)
                output.Add(e.Data);
        };
        process.ErrorDataReceived += (sender, e) =>
        {
            lock (error)
                error.AppendLine(e.Data);
        };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    internal int Id
    {
        get { return process.Id; }
    }

    internal string Error
    {
        get { lock (error) return error.ToString(); }
    }

    internal void Send(string line)
    {
        process.StandardInput.WriteLine(line);
        process.StandardInput.Flush();
    }

    /// <summary>
    /// Returns the next printed line that contains text, skipping the lines before it.
    /// </summary>
    internal string WaitFor(string text, int seconds = 20)
    {
        DateTime until = DateTime.UtcNow.AddSeconds(seconds);
        string line;
        while (output.TryTake(out line, Math.Max(0, (int)(until - DateTime.UtcNow).TotalMilliseconds)))
            if (line.Contains(text))
                return line;
        throw new TimeoutException("No line with " + text + " came. Error: " + Error);
    }

    internal int Exit(int seconds = 40)
    {
        Assert.True(process.WaitForExit(seconds * 1000), "The program did not exit. Error: " + Error);
        process.WaitForExit();
        return process.ExitCode;
    }

    public void Dispose()
    {
        if (!process.HasExited)
            process.Kill();
        process.Dispose();
    }
}
