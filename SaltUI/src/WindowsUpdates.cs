/*
 * Checks a release feed for a newer version of the installed app, downloads and verifies the
 * package on a background task, and hands it to an updater process when the app closes. Start must
 * run first: it confirms that the running executable is the installed release, clears old job
 * folders, then either shows a recorded failure or calls Check. Check runs Download, which fetches
 * through Fetch with size caps, and keeps the resulting folder and version as pending state.
 * Install launches a copied updater against that folder, and Stop cancels work through the shared
 * lifetime token and deletes any pending folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

sealed class WindowsUpdates
{
  readonly string stateDirectory;
  readonly Action<string, string, bool, bool> report;
  readonly Uri feed;
  InstalledRelease installed;
  /// <summary>
  /// A non-null folder holds a verified package waiting for Install; while it is set, Check only
  /// reports it again.
  /// </summary>
  string pendingDirectory;
  string pendingVersion;
  bool checking;
  bool stopped;
  readonly CancellationTokenSource lifetime = new CancellationTokenSource();

  internal WindowsUpdates(string stateDirectory, Action<string, string, bool, bool> report)
  {
    this.stateDirectory = stateDirectory;
    this.report = report;
    Uri parsed;
    // The feed is kept only if it is an absolute https URL with no user info, query or fragment
    // and a path ending in /stable.json; otherwise feed stays null and Start reports updates as
    // disabled.
    if (Uri.TryCreate(UpdateConfiguration.Feed, UriKind.Absolute, out parsed) && parsed.Scheme == "https" && parsed.UserInfo.Length == 0 && parsed.Query.Length == 0 && parsed.Fragment.Length == 0 && parsed.AbsolutePath.EndsWith("/stable.json", StringComparison.Ordinal))
      feed = parsed;
  }

  internal void Start()
  {
    if (feed == null)
    {
      report("disabled", "This build has no signed update channel.", false, false);
      return;
    }
    try { installed = InstalledRelease.Find(); }
    catch (Exception error) { report("error", "Could not read the Windows installation. " + error.Message, false, false); return; }
    // Updates run only when the installed record matches both the running version and this
    // executable's path.
    if (installed == null || installed.Version != InstalledRelease.RunningVersion || !String.Equals(installed.AppPath, Application.ExecutablePath, StringComparison.OrdinalIgnoreCase))
    {
      installed = null;
      report("disabled", "Automatic updates are available in the installed Windows app.", false, false);
      return;
    }
    UpdateJob.CleanOld(stateDirectory);
    string failure = UpdateJob.ReadFailure(stateDirectory);
    // A failure that Install saved earlier is shown instead of an automatic check, and it is
    // cleared only after a later check succeeds.
    if (failure != null) report("error", failure, true, false);
    else Check();
  }

  /// <summary>
  /// Callers cannot await this async void method, so every exception is caught inside and reported.
  /// </summary>
  internal async void Check()
  {
    if (installed == null || checking || stopped) return;
    if (pendingDirectory != null) { ReportReady(); return; }
    checking = true;
    report("checking", "Checking for updates…", false, false);
    try
    {
      using (CancellationTokenSource request = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
      {
        // The linked token cancels on Stop or after 15 minutes, covering the manifest and package
        // downloads together.
        request.CancelAfter(TimeSpan.FromMinutes(15));
        Tuple<string, string> prepared = await Task.Run(() => Download(request.Token));
        // If Stop ran during the download, the new folder is deleted here, because Stop only
        // cleans a folder already stored in pendingDirectory.
        if (stopped)
        {
          if (prepared != null) UpdateJob.Clean(prepared.Item1);
          return;
        }
        if (prepared == null) report("current", "Salt UI is up to date.", true, false);
        else
        {
          pendingDirectory = prepared.Item1;
          pendingVersion = prepared.Item2;
          ReportReady();
        }
        UpdateJob.ClearFailure(stateDirectory);
      }
    }
    catch (OperationCanceledException) { if (!stopped) report("error", "The update check timed out. Try again.", true, false); }
    catch (Exception error) { if (!stopped) report("error", "Update check failed. " + error.Message, true, false); }
    finally { checking = false; }
  }

  void ReportReady()
  {
    report("ready", "Version " + pendingVersion + " is ready to install when Salt UI closes.", false, true);
  }

  /// <summary>
  /// Returns null when the chosen version is not newer, or else the job folder and version; the
  /// package must match the installed app's publisher.
  /// </summary>
  async Task<Tuple<string, string>> Download(CancellationToken token)
  {
    string publisher = UpdatePackage.VerifiedPublisher(installed.AppPath);
    // Redirects are not followed, so a 3xx answer fails EnsureSuccessStatusCode in Fetch.
    using (HttpClientHandler handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
    using (HttpClient client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(60) })
    {
      client.DefaultRequestHeaders.UserAgent.ParseAdd("Salt-UI/" + installed.Version.ToString(3));
      byte[] manifestBytes;
      using (MemoryStream buffer = new MemoryStream())
      {
        // The manifest is capped at 4096 bytes.
        await Fetch(client, feed, buffer, UpdateManifest.MaximumLength, token).ConfigureAwait(false);
        manifestBytes = buffer.ToArray();
      }
      UpdateManifest chosen = UpdateManifest.Read(manifestBytes);
      if (chosen.Version <= installed.Version) return null;
      string directory = UpdateJob.NewDirectory(stateDirectory);
      string destination = Path.Combine(directory, chosen.FileName);
      try
      {
        using (FileStream output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
          await Fetch(client, new Uri(feed, chosen.FileName), output, chosen.size, token).ConfigureAwait(false);
        // The package is reopened with read sharing only, which blocks writers while it is
        // verified.
        using (FileStream verified = File.Open(destination, FileMode.Open, FileAccess.Read, FileShare.Read)) UpdatePackage.Verify(destination, verified, chosen, publisher);
        token.ThrowIfCancellationRequested();
        File.WriteAllBytes(Path.Combine(directory, UpdateJob.ManifestName), manifestBytes);
        return Tuple.Create(directory, chosen.version);
      }
      catch
      {
        // Any failure, including cancellation, deletes the partial folder before rethrowing.
        UpdateJob.Clean(directory);
        throw;
      }
    }
  }

  internal static async Task Fetch(HttpClient client, Uri uri, Stream output, long limit, CancellationToken token)
  {
    using (HttpResponseMessage response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
    {
      response.EnsureSuccessStatusCode();
      long? declared = response.Content.Headers.ContentLength;
      // A missing Content-Length compares false here, and the running count below still enforces
      // the limit.
      if (declared > limit) throw new InvalidDataException("A release file exceeds its expected size.");
      using (Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
      {
        byte[] buffer = new byte[65536];
        long copied = 0;
        int read;
        while ((read = await input.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
        {
          copied += read;
          // The count is checked before each write, so with limit 4096, a total that reaches 4097
          // bytes throws and at most 4096 bytes reach output.
          if (copied > limit) throw new InvalidDataException("A release file exceeds its expected size.");
          await output.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
        }
      }
    }
  }

  internal bool Install(bool restart)
  {
    if (pendingDirectory == null) return false;
    try
    {
      string installer = Path.Combine(pendingDirectory, InstalledRelease.UpdaterName);
      string source = Path.Combine(Path.GetDirectoryName(installed.AppPath), InstalledRelease.UpdaterName);
      File.Copy(source, installer, true);
      // The copied updater stays open with read sharing while its publisher is checked and it
      // starts, so it cannot be rewritten in between.
      using (FileStream seal = File.Open(installer, FileMode.Open, FileAccess.Read, FileShare.Read))
      using (Process current = Process.GetCurrentProcess())
      {
        UpdatePackage.RequirePublisher(installer, UpdatePackage.VerifiedPublisher(installed.AppPath));
        // The updater gets this process id followed by restart or close.
        ProcessStartInfo info = new ProcessStartInfo(installer, current.Id + (restart ? " restart" : " close")) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = pendingDirectory, WindowStyle = ProcessWindowStyle.Hidden };
        using (Process.Start(info)) { }
      }
      // Clearing the field keeps Stop from deleting the folder the updater now uses.
      pendingDirectory = null;
      return true;
    }
    catch (Exception error)
    {
      string text = "Salt UI could not start the update installer. " + error.Message;
      // The failure is saved so that Start shows it on the next launch.
      UpdateJob.WriteFailure(stateDirectory, text);
      report("error", text, true, true);
      return false;
    }
  }

  internal void Stop()
  {
    stopped = true;
    lifetime.Cancel();
    if (pendingDirectory != null) UpdateJob.Clean(pendingDirectory);
  }
}

static class UpdateConfiguration
{
  internal const string Feed = "";
}
