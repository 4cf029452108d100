/*
 * Hosts a local web page in an embedded browser alongside a bundled script process, and relays
 * JSON messages between them. Lines the process prints to standard output go to the page, and page
 * messages the host does not handle itself are written to the process's standard input. Main takes
 * a per-profile lock file before creating the form, so a second launch only brings the first
 * window forward. When the form is shown, Initialize configures the browser, starts the process
 * and navigates, and messages for the page are queued until the first navigation completes.
 * Receive answers window, dictation, update and picker requests on the UI thread, and the
 * self-test mode closes the window once both sides report ready, optionally saving a screenshot.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

/// <summary>
/// The backend's output and exit events and the stdin writer task run off the UI thread, so they
/// reach form state only through OnUi; outgoing is the collection shared directly across threads.
/// </summary>
internal sealed class Desktop : Form
{
    private const string AppTitle = "Salt UI";
    private const string PreviousName = "SaltShard Code";
    /// <summary>
    /// Origin is compared with the authority part of a permission request URI, and Page with the
    /// path part (query and fragment dropped) of navigation and message sources.
    /// </summary>
    private const string Origin = "https://saltshard.local";
    private const string Page = "https://saltshard.local/desktop/web/index.html";
    private readonly string root;
    private readonly WebView2 web;
    private readonly JavaScriptSerializer json;
    /// <summary>
    /// Bounded to 128 lines, and SendNode uses TryAdd, so a full queue fails the request at once
    /// instead of blocking the UI thread.
    /// </summary>
    private readonly BlockingCollection<string> outgoing;
    /// <summary>
    /// Holds page messages produced before the first successful navigation; SendWeb caps it at 256.
    /// </summary>
    private readonly Queue<string> waiting;
    private readonly string capture;
    private readonly bool verify;
    private readonly WindowsUpdates updates;
    private Process backend;
    /// <summary>
    /// ready means the first navigation completed, initialized means the backend reported ready,
    /// checking means a self-test check is running, closing silences Fatal and OnUi during
    /// shutdown, and pickerOpen means a file or folder dialog is showing.
    /// </summary>
    private bool ready,
        initialized,
        checking,
        closing,
        pickerOpen;
    /// <summary>
    /// Microphone requests are allowed only before this UTC time; armDictation sets it 15 seconds
    /// ahead and disarmDictation resets it to MinValue.
    /// </summary>
    private DateTime microphonePermissionUntil;
    /// <summary>
    /// Exit code returned by Main; it stays 0 unless Fatal sets it to 1.
    /// </summary>
    private int status;
    /// <summary>
    /// Created only in verify mode; stopped by Fatal and StopBackend.
    /// </summary>
    private Timer deadline;

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left,
            Top,
            Right,
            Bottom;
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(
        IntPtr handle,
        int attribute,
        ref int value,
        int size
    );

    [DllImport("user32.dll")]
    private static extern bool SetProcessDpiAwarenessContext(IntPtr context);

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(IntPtr handle);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr handle);

    [DllImport("user32.dll")]
    private static extern bool ShowWindowAsync(IntPtr handle, int command);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr handle);

    private Desktop(bool verify, string capture)
    {
        root = AppDomain.CurrentDomain.BaseDirectory;
        web = new WebView2();
        // Deserialize rejects JSON text longer than MaxJsonLength characters or nested deeper than
        // 64; the same 2 MiB bound is also checked by hand on incoming lines.
        json = new JavaScriptSerializer { MaxJsonLength = 2 * 1024 * 1024, RecursionLimit = 64 };
        outgoing = new BlockingCollection<string>(128);
        waiting = new Queue<string>();
        this.verify = verify;
        this.capture = capture;
        Text = AppTitle;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(680, 500);
        AutoScaleMode = AutoScaleMode.None;
        Padding = new Padding(4);
        BackColor = Color.FromArgb(20, 24, 30);
        web.DefaultBackgroundColor = BackColor;
        web.Dock = DockStyle.Fill;
        Controls.Add(web);
        // The update helper exists only outside verify mode, so every later use of updates checks
        // for null. Its status callback is serialized into a windowsUpdate message that also
        // carries the running version, cut to three parts.
        if (!verify)
        {
            updates = new WindowsUpdates(
                StateDirectory(),
                (phase, message, canCheck, canInstall) =>
                    SendWeb(
                        json.Serialize(
                            new
                            {
                                type = "windowsUpdate",
                                phase = phase,
                                message = message,
                                canCheck = canCheck,
                                canInstall = canInstall,
                                version = InstalledRelease.RunningVersion.ToString(3),
                            }
                        )
                    )
            );
        }
        // The async handler catches exceptions from Initialize, such as a missing bundle or
        // browser runtime, and turns them into Fatal, which closes the window.
        Shown += async delegate
        {
            try
            {
                await Initialize();
            }
            catch (Exception exception)
            {
                Fatal(exception.Message);
            }
        };
        // closing is set before StopBackend so the backend's Exited event, raised when the process
        // is stopped, is dropped by OnUi and Fatal instead of reporting an error.
        // updates.Install(false) runs only on a user close with no recorded failure.
        FormClosing += delegate(object sender, FormClosingEventArgs e)
        {
            if (updates != null)
            {
                if (e.CloseReason == CloseReason.UserClosing && status == 0)
                    updates.Install(false);
                updates.Stop();
            }
            closing = true;
            StopBackend();
        };
        Resize += delegate
        {
            // The 4-pixel padding is the resize border that WndProc hit-tests, so it is removed
            // while maximized.
            bool maximized = WindowState == FormWindowState.Maximized;
            Padding = new Padding(maximized ? 0 : 4);
            if (ready && !closing)
                SendWeb(json.Serialize(new { type = "windowState", maximized = maximized }));
        };
        if (verify)
        {
            // Self-test watchdog: if CheckPresentation has not closed the window within 30
            // seconds, Fatal records a failure.
            deadline = new Timer { Interval = 30000 };
            deadline.Tick += delegate
            {
                Fatal("Desktop verification timed out.");
            };
            deadline.Start();
        }
    }

    protected override void OnLoad(EventArgs e)
    {
        // Sizes the window to 1500 by 980 pixels scaled by the window DPI, clamped to the working
        // area and centred. At 144 DPI the scale is 1.5, giving 2250 by 1470, which on a 1920 by
        // 1040 working area becomes 1920 by 1040 filling it exactly.
        Rectangle area = Screen.FromHandle(Handle).WorkingArea;
        double scale = 1.0;
        // If user32 lacks GetDpiForWindow, the scale stays 1.0.
        try
        {
            scale = GetDpiForWindow(Handle) / 96.0;
        }
        catch (EntryPointNotFoundException) { }
        Size = new Size(
            Math.Min((int)Math.Round(1500 * scale), area.Width),
            Math.Min((int)Math.Round(980 * scale), area.Height)
        );
        Location = new Point(
            area.Left + (area.Width - Width) / 2,
            area.Top + (area.Height - Height) / 2
        );
        base.OnLoad(e);
    }

    /// <summary>
    /// An environment variable overrides the profile directory; otherwise a folder named by
    /// PreviousName under local application data is used. Both the lock file and the browser's user
    /// data live here.
    /// </summary>
    private static string StateDirectory()
    {
        string path = Environment.GetEnvironmentVariable("SALTSHARD_CODE_STATE_DIR");
        if (string.IsNullOrWhiteSpace(path))
            path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                PreviousName
            );
        return Path.GetFullPath(path);
    }

    /// <summary>
    /// Returns an open stream holding the profile lock, or null if another process already has the
    /// file open. Sharing only Read lets ActivateOwner read the PID while refusing a second writer,
    /// and the caller must keep the stream open for the life of the app.
    /// </summary>
    private static FileStream LockProfile(string filename)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(filename));
        FileStream stream;
        try
        {
            stream = new FileStream(
                filename,
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.Read
            );
        }
        catch (IOException exception)
        {
            // Only these two low-word error codes mean the file is held elsewhere; any other IO
            // failure is rethrown to Main.
            int code = exception.HResult & 0xffff;
            if (code != 32 && code != 33)
                throw;
            return null;
        }
        try
        {
            // Replaces any older content with this process's ID as ASCII digits so a later launch
            // can find this window. If writing fails, the stream is disposed so no half-taken lock
            // is left behind.
            byte[] bytes = Encoding.ASCII.GetBytes(Process.GetCurrentProcess().Id.ToString());
            stream.SetLength(0);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
            return stream;
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Reads the PID from the lock file and brings that process's main window forward, opening with
    /// ReadWrite sharing because the owner holds write access. It does nothing if the PID is
    /// unreadable, the process is gone, its name matches neither AppTitle nor PreviousName, or it
    /// has no main window. The catches below swallow those failures.
    /// </summary>
    private static void ActivateOwner(string filename)
    {
        try
        {
            int pid;
            using (FileStream stream = new FileStream(
                filename,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite
            ))
                using (StreamReader reader = new StreamReader(stream))
                    if (!int.TryParse(reader.ReadLine(), out pid))
                        return;
            using (Process owner = Process.GetProcessById(pid))
            {
                if (
                    !string.Equals(
                        owner.ProcessName,
                        AppTitle,
                        StringComparison.OrdinalIgnoreCase
                    )
                    && !string.Equals(
                        owner.ProcessName,
                        PreviousName,
                        StringComparison.OrdinalIgnoreCase
                    )
                )
                    return;
                IntPtr handle = owner.MainWindowHandle;
                if (handle == IntPtr.Zero)
                    return;
                if (IsIconic(handle))
                    ShowWindowAsync(handle, 9);
                SetForegroundWindow(handle);
            }
        }
        catch (IOException) { }
        catch (ArgumentException) { }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Lets the browser fill the whole window while the form acts as its own resize border. For the
    /// first message, with a nonzero WParam, it answers with result zero. When maximized, it first
    /// writes the screen's working area into the rectangle at LParam so the window fits that area.
    /// </summary>
    protected override void WndProc(ref Message message)
    {
        if (message.Msg == 0x83 && message.WParam != IntPtr.Zero)
        {
            if (WindowState == FormWindowState.Maximized)
            {
                Rectangle area = Screen.FromHandle(Handle).WorkingArea;
                NativeRect nonClient = new NativeRect
                {
                    Left = area.Left,
                    Top = area.Top,
                    Right = area.Right,
                    Bottom = area.Bottom,
                };
                Marshal.StructureToPtr(nonClient, message.LParam, false);
            }
            message.Result = IntPtr.Zero;
            return;
        }
        // Only a normal window is hit-tested here, which matches the zero padding used when
        // maximized.
        if (message.Msg == 0x84 && WindowState == FormWindowState.Normal)
        {
            // LParam holds screen X in the low 16 bits and Y in the next 16. Casting each to short
            // keeps negative coordinates on monitors left of or above the primary one.
            long coordinates = message.LParam.ToInt64();
            Point point = PointToClient(
                new Point((short)(coordinates & 0xffff), (short)((coordinates >> 16) & 0xffff))
            );
            bool left = point.X < Padding.Left;
            bool right = point.X >= ClientSize.Width - Padding.Right;
            bool top = point.Y < Padding.Top;
            bool bottom = point.Y >= ClientSize.Height - Padding.Bottom;
            // The code depends on which padding strips contain the point, corners first. For a
            // 1000 by 800 client with padding 4, point (2, 2) is top and left and gives 13, and
            // (500, 798) is bottom only and gives 15. Point (500, 400) gives 0 and falls through
            // to default handling.
            int hit = top
                ? (left ? 13 : right ? 14 : 12)
                : bottom ? (left ? 16 : right ? 17 : 15) : left ? 10 : right ? 11 : 0;
            if (hit != 0)
            {
                message.Result = new IntPtr(hit);
                return;
            }
        }
        base.WndProc(ref message);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Sets window attribute 20 to 1 whenever a handle is created; the catch covers systems
        // without dwmapi.dll.
        try
        {
            int dark = 1;
            DwmSetWindowAttribute(Handle, 20, ref dark, sizeof(int));
        }
        catch (DllNotFoundException) { }
    }

    /// <summary>
    /// Records failure as status 1 and closes; in verify mode the message goes to standard error
    /// instead of a dialog. Once closing is set it does nothing, so errors raised during shutdown
    /// stay silent.
    /// </summary>
    private void Fatal(string message)
    {
        if (closing)
            return;
        status = 1;
        if (deadline != null)
            deadline.Stop();
        if (verify)
            Console.Error.WriteLine(message);
        else
            MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        Close();
    }

    /// <summary>
    /// Order matters. It checks the bundle, creates the browser with its user data under the
    /// profile directory, maps the virtual host to the www folder and sets up settings and events.
    /// Only then does it start the backend and navigate. Backend output that arrives before the
    /// page loads is queued by SendWeb.
    /// </summary>
    private async Task Initialize()
    {
        string content = Path.Combine(root, "www");
        if (!File.Exists(Path.Combine(content, "desktop", "web", "index.html")))
            throw new IOException("Extract the entire Windows ZIP, then open Salt UI.exe.");
        web.CreationProperties = new CoreWebView2CreationProperties
        {
            UserDataFolder = Path.Combine(StateDirectory(), "WebView2"),
        };
        try
        {
            await web.EnsureCoreWebView2Async();
        }
        catch (WebView2RuntimeNotFoundException)
        {
            throw new InvalidOperationException(
                "Install Microsoft Edge WebView2 Evergreen Runtime for Windows, then reopen Salt UI."
            );
        }
        CoreWebView2 core = web.CoreWebView2;
        // Serves www under the host in Origin and Page; DenyCors keeps other origins from reading
        // these files through cross-origin requests.
        core.SetVirtualHostNameToFolderMapping(
            "saltshard.local",
            content,
            CoreWebView2HostResourceAccessKind.DenyCors
        );
        // The page talks to the host only through web messages, which Receive handles.
        core.Settings.AreHostObjectsAllowed = false;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.IsWebMessageEnabled = true;
        core.Settings.AreDefaultScriptDialogsEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsNonClientRegionSupportEnabled = true;
        // Cancels any top-level navigation whose URL, without query or fragment, is not exactly
        // Page, so link clicks and other paths never load.
        core.NavigationStarting += delegate(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            Uri uri;
            e.Cancel = !Uri.TryCreate(e.Uri, UriKind.Absolute, out uri)
                || !string.Equals(
                    uri.GetLeftPart(UriPartial.Path),
                    Page,
                    StringComparison.OrdinalIgnoreCase
                );
        };
        // All frame navigations, new windows and downloads are refused outright; setting Handled
        // without supplying a window suppresses the popup.
        core.FrameNavigationStarting += delegate(
            object sender,
            CoreWebView2NavigationStartingEventArgs e
        )
        {
            e.Cancel = true;
        };
        core.NewWindowRequested += delegate(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            e.Handled = true;
        };
        core.DownloadStarting += delegate(object sender, CoreWebView2DownloadStartingEventArgs e)
        {
            e.Cancel = true;
        };
        core.PermissionRequested += delegate(
            object sender,
            CoreWebView2PermissionRequestedEventArgs e
        )
        {
            // Non-microphone permissions are always denied. A microphone request is allowed only
            // inside the armed window and from the Origin authority. SavesInProfile false keeps
            // the answer from being remembered, so each request is checked again.
            bool microphone = e.PermissionKind == CoreWebView2PermissionKind.Microphone;
            bool trusted = microphone
                && DateTime.UtcNow < microphonePermissionUntil
                && Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri permissionUri)
                && string.Equals(
                    permissionUri.GetLeftPart(UriPartial.Authority),
                    Origin,
                    StringComparison.OrdinalIgnoreCase
                );
            if (microphone)
                e.SavesInProfile = false;
            e.State = trusted
                ? CoreWebView2PermissionState.Allow
                : CoreWebView2PermissionState.Deny;
        };
        core.WebMessageReceived += Receive;
        // A successful navigation sets ready, flushes the queue in order, starts the update helper
        // and may start the self-test check. A failed navigation is fatal unless it was cancelled
        // after the page had already loaded.
        core.NavigationCompleted += delegate(
            object sender,
            CoreWebView2NavigationCompletedEventArgs e
        )
        {
            if (closing)
                return;
            if (!e.IsSuccess)
            {
                if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled && ready)
                    return;
                Fatal("The workspace could not be opened (" + e.WebErrorStatus + ").");
                return;
            }
            ready = true;
            while (waiting.Count > 0)
                core.PostWebMessageAsJson(waiting.Dequeue());
            if (updates != null)
                updates.Start();
            CheckPresentation();
        };
        StartBackend();
        core.Navigate(Page);
    }

    /// <summary>
    /// Runs the self-test check once the page has loaded and the backend has sent its ready event.
    /// It is called from both places because either can come last, and checking prevents a second
    /// overlapping run. Success closes with status 0; any failure goes through Fatal.
    /// </summary>
    private async void CheckPresentation()
    {
        if (!verify || !initialized || !ready || checking || closing)
            return;
        checking = true;
        try
        {
            CoreWebView2 core = web.CoreWebView2;
            // The flag is set inside two nested animation-frame callbacks, so it becomes true only
            // after a frame has been produced.
            await core.ExecuteScriptAsync(
                "requestAnimationFrame(() => requestAnimationFrame(() => window.__saltshardPainted = true))"
            );
            string painted = "false";
            // Polls up to 120 times, 40 ms apart, about 4.8 seconds. ExecuteScriptAsync returns
            // the result as JSON text, so a pass reads "true". A pass also needs a complete
            // document with visible text and the web message bridge.
            for (int poll = 0; poll < 120 && painted != "true"; poll++)
            {
                await Task.Delay(40);
                if (closing)
                    return;
                painted = await core.ExecuteScriptAsync(
                    "!!window.__saltshardPainted && document.readyState === 'complete' && !!document.body.innerText.trim() && !!window.chrome.webview"
                );
            }
            if (painted != "true" || backend.HasExited)
                throw new InvalidDataException("Renderer or backend did not start.");
            // With --capture, the rendered page is written as a PNG to the given path, replacing
            // any existing file.
            if (capture != null)
            {
                using (FileStream output = new FileStream(capture, FileMode.Create, FileAccess.Write, FileShare.None))
                    await core.CapturePreviewAsync(
                        CoreWebView2CapturePreviewImageFormat.Png,
                        output
                    );
            }
            Close();
        }
        catch (Exception exception)
        {
            Fatal(exception.Message);
        }
    }

    /// <summary>
    /// Posts action to the UI thread and drops it if the form is gone or closing. closing is
    /// checked again when it runs because shutdown may have started in between. If the handle is
    /// destroyed meanwhile, BeginInvoke throws InvalidOperationException, which is ignored.
    /// </summary>
    private void OnUi(Action action)
    {
        if (IsDisposed || closing || !IsHandleCreated)
            return;
        try
        {
            BeginInvoke(
                (Action)
                    delegate
                    {
                        if (!closing)
                            action();
                    }
            );
        }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Starts the bundled script runtime on host.cjs with all three streams redirected. Stdout
    /// lines feed the page, and a background task writes queued outgoing lines to stdin until
    /// CompleteAdding. A missing file throws IOException, which Initialize passes on to Fatal.
    /// </summary>
    private void StartBackend()
    {
        string app = Path.Combine(root, "app");
        string runtime = Path.Combine(root, "runtime", "node", "node.exe");
        string host = Path.Combine(app, "desktop", "host.cjs");
        if (!File.Exists(runtime) || !File.Exists(host))
            throw new IOException(
                "The bundled workspace backend is missing. Extract the complete Windows ZIP."
            );
        // The host path is quoted so a folder with spaces stays one argument.
        ProcessStartInfo startInfo = new ProcessStartInfo(runtime, "\"" + host + "\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = app,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        // The runtime's folder goes first on PATH, so child commands find the bundled runtime
        // before any installed one. NoDefaultCurrentDirectoryInExePath keeps the current directory
        // out of command lookup.
        startInfo.EnvironmentVariables["PATH"] =
            Path.GetDirectoryName(runtime) + ";" + Environment.GetEnvironmentVariable("PATH");
        startInfo.EnvironmentVariables["NoDefaultCurrentDirectoryInExePath"] = "1";
        backend = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        backend.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e)
        {
            // Empty lines are skipped. Each line must parse as a JSON object within 2 MiB before
            // it is forwarded unchanged, and anything else is fatal. Lines pass through OnUi, so
            // they reach the page in posting order. An init message with requestType ready marks
            // the backend as started for the self-test.
            if (string.IsNullOrEmpty(e.Data))
                return;
            string line = e.Data;
            OnUi(
                delegate
                {
                    try
                    {
                        if (line.Length > 2 * 1024 * 1024)
                            throw new InvalidDataException("Oversized backend event.");
                        Dictionary<string, object> message = json.Deserialize<
                            Dictionary<string, object>
                        >(line);
                        if (message == null)
                            throw new InvalidDataException("Invalid backend event.");
                        SendWeb(line);
                        object type;
                        object requestType;
                        if (
                            message.TryGetValue("type", out type)
                            && Equals(type, "init")
                            && message.TryGetValue("requestType", out requestType)
                            && Equals(requestType, "ready")
                        )
                        {
                            initialized = true;
                            CheckPresentation();
                        }
                    }
                    catch (Exception)
                    {
                        Fatal("The workspace backend returned an invalid message.");
                    }
                }
            );
        };
        // Standard error is read and discarded, so the child never blocks on a full pipe.
        backend.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e) { };
        // A backend exit while the window is open is fatal; during shutdown, closing makes OnUi
        // drop it.
        backend.Exited += delegate
        {
            OnUi(
                delegate
                {
                    Fatal("The workspace backend stopped. Reopen Salt UI to restart it.");
                }
            );
        };
        backend.Start();
        backend.BeginOutputReadLine();
        backend.BeginErrorReadLine();
        // A UTF-8 writer without a byte-order mark and with AutoFlush, so each line reaches the
        // backend as soon as it is written.
        StreamWriter pipe = new StreamWriter(
            backend.StandardInput.BaseStream,
            new UTF8Encoding(false)
        )
        {
            AutoFlush = true,
        };
        // The single consumer of outgoing, so lines reach stdin in the order SendNode queued them.
        // The loop ends after CompleteAdding. A broken pipe is reported as fatal, and the writer
        // is always disposed, which closes stdin.
        Task.Run(delegate
        {
            try
            {
                foreach (string message in outgoing.GetConsumingEnumerable())
                    pipe.WriteLine(message);
            }
            catch (IOException)
            {
                OnUi(
                    delegate
                    {
                        Fatal("The workspace backend disconnected.");
                    }
                );
            }
            catch (ObjectDisposedException) { }
            finally
            {
                try
                {
                    pipe.Dispose();
                }
                catch (IOException) { }
            }
        });
    }

    /// <summary>
    /// Called from FormClosing. It ends the writer loop and returns if no backend was ever started.
    /// Otherwise the backend gets up to 900 ms to exit; if still running, taskkill ends its process
    /// tree with a 2-second wait, and Kill is the last resort. Exceptions from a process that has
    /// already exited or cannot be stopped are ignored.
    /// </summary>
    private void StopBackend()
    {
        if (deadline != null)
            deadline.Stop();
        outgoing.CompleteAdding();
        if (backend == null)
            return;
        try
        {
            if (!backend.HasExited && !backend.WaitForExit(900))
            {
                string taskkill = Path.Combine(Environment.SystemDirectory, "taskkill.exe");
                using (Process tree = Process.Start(new ProcessStartInfo(
                    taskkill,
                    "/PID " + backend.Id + " /T /F"
                )
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                }))
                    tree.WaitForExit(2000);
                if (!backend.HasExited)
                    backend.Kill();
            }
        }
        catch (InvalidOperationException) { }
        catch (Win32Exception) { }
    }

    /// <summary>
    /// Must run on the UI thread with message already JSON text. Before ready, messages are queued;
    /// a 257th message calls Fatal instead of growing the queue without bound.
    /// </summary>
    private void SendWeb(string message)
    {
        if (ready)
            web.CoreWebView2.PostWebMessageAsJson(message);
        else if (waiting.Count < 256)
            waiting.Enqueue(message);
        else
            Fatal("The workspace produced too many messages before the window was ready.");
    }

    /// <summary>
    /// When 128 lines are already waiting, TryAdd returns false and this throws; Receive catches it
    /// and sends an error message to the page.
    /// </summary>
    private void SendNode(string message)
    {
        if (!outgoing.TryAdd(message))
            throw new InvalidOperationException("Workspace is busy. Please retry the request.");
    }

    /// <summary>
    /// Ignores messages while closing or from any source other than Page, and drops requests
    /// without a string type. The rest are handled in order: ignored reply types, dictation, window
    /// commands, updates and pickers. Anything else is forwarded raw to the backend, and exceptions
    /// become an error message to the page.
    /// </summary>
    private void Receive(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        Uri uri;
        if (
            closing
            || !Uri.TryCreate(e.Source, UriKind.Absolute, out uri)
            || !string.Equals(
                uri.GetLeftPart(UriPartial.Path),
                Page,
                StringComparison.OrdinalIgnoreCase
            )
        )
            return;
        try
        {
            string message = e.WebMessageAsJson;
            if (message.Length > 2 * 1024 * 1024)
                throw new InvalidDataException("Message is too large.");
            Dictionary<string, object> request = json.Deserialize<Dictionary<string, object>>(
                message
            );
            object typeValue;
            if (
                request == null
                || !request.TryGetValue("type", out typeValue)
                || !(typeValue is string)
            )
                return;
            string type = (string)typeValue;
            // These are reply types the host itself produces for pickers; a page message with one
            // of them is dropped so it never reaches the backend as if chosen in a dialog.
            if (
                type == "workspace"
                || type == "file"
                || type == "pickerCancelled"
                || type == "workspaceGroupFolder"
                || type == "modelFile"
            )
                return;
            if (type == "armDictation" || type == "disarmDictation")
            {
                bool arm = type == "armDictation";
                // The reply echoes requestId, or null if absent, with type dictationReady or done
                // so the page can match it.
                microphonePermissionUntil = arm
                    ? DateTime.UtcNow.AddSeconds(15)
                    : DateTime.MinValue;
                object requestId;
                request.TryGetValue("requestId", out requestId);
                SendWeb(
                    json.Serialize(
                        new
                        {
                            type = arm ? "dictationReady" : "done",
                            requestId = requestId,
                        }
                    )
                );
                return;
            }
            if (type == "windowMinimize")
            {
                WindowState = FormWindowState.Minimized;
                return;
            }
            if (type == "windowMaximize")
            {
                WindowState = WindowState == FormWindowState.Maximized
                    ? FormWindowState.Normal
                    : FormWindowState.Maximized;
                return;
            }
            if (type == "windowClose")
            {
                Close();
                return;
            }
            // Results of these calls reach the page through the update callback set up in the
            // constructor; when Install(true) returns true, the window closes.
            if (type == "checkWindowsUpdate" || type == "installWindowsUpdate")
            {
                if (updates == null)
                    return;
                if (type == "checkWindowsUpdate")
                    updates.Check();
                else if (updates.Install(true))
                    Close();
                return;
            }
            // chooseFolder and chooseWorkspaceGroupFolder open a folder dialog.
            // chooseWorkspaceGroupFiles and chooseWorkspaceKnowledgeFiles open a multi-select file
            // dialog. chooseModelFile and chooseFile open a single-file dialog, and every other
            // type goes to the backend unchanged.
            bool folder = type == "chooseWorkspaceGroupFolder";
            bool knowledge = type == "chooseWorkspaceKnowledgeFiles";
            bool group = type == "chooseWorkspaceGroupFiles" || knowledge;
            bool model = type == "chooseModelFile";
            bool directory = type == "chooseFolder" || folder;
            if (!directory && !group && !model && type != "chooseFile")
            {
                SendNode(message);
                return;
            }
            // ShowDialog keeps pumping messages, so another choose request can arrive while a
            // dialog is open; such a request is dropped with no reply.
            if (pickerOpen)
                return;
            pickerOpen = true;
            string[] selected = null;
            try
            {
                if (directory)
                {
                    using (
                        FolderBrowserDialog dialog = new FolderBrowserDialog
                        {
                            Description = "Choose a project folder",
                            ShowNewFolderButton = true,
                        }
                    )
                        if (dialog.ShowDialog(this) == DialogResult.OK)
                            selected = new[] { dialog.SelectedPath };
                }
                else
                    using (
                        OpenFileDialog dialog = new OpenFileDialog
                        {
                            Title = model
                                ? "Choose a GGUF model"
                                : knowledge
                                    ? "Choose files to index"
                                    : group
                                        ? "Choose Workspace references"
                                        : "Choose a file",
                            CheckFileExists = true,
                            Multiselect = group,
                            RestoreDirectory = true,
                        }
                    )
                    {
                        if (model)
                            dialog.Filter = "GGUF model|*.gguf";
                        object root;
                        // An existing folder given as root sets where the multi-select dialog
                        // opens; a missing or non-string root is ignored.
                        if (
                            group
                            && request.TryGetValue("root", out root)
                            && root is string
                            && Directory.Exists((string)root)
                        )
                            dialog.InitialDirectory = (string)root;
                        if (dialog.ShowDialog(this) == DialogResult.OK)
                            selected = dialog.FileNames;
                    }
            }
            finally
            {
                pickerOpen = false;
            }
            // An empty or cancelled choice gives pickerCancelled. chooseWorkspaceKnowledgeFiles
            // yields workspaceKnowledgeFiles with a paths array, sent only to the page. chooseFile
            // yields file with a single path, and chooseFolder yields workspace with a path; both
            // go to the backend and the page.
            object pickerRequestId;
            Dictionary<string, object> response = new Dictionary<string, object>();
            if (request.TryGetValue("requestId", out pickerRequestId))
                response.Add("requestId", pickerRequestId);
            if (selected == null || selected.Length == 0)
            {
                response.Add("type", "pickerCancelled");
                SendWeb(json.Serialize(response));
            }
            else
            {
                response.Add(
                    "type",
                    model
                        ? "modelFile"
                        : folder
                            ? "workspaceGroupFolder"
                            : knowledge
                                ? "workspaceKnowledgeFiles"
                                : group
                                    ? "workspaceGroupFiles"
                                    : directory ? "workspace" : "file"
                );
                if (group)
                    response.Add("paths", selected);
                else
                    response.Add("path", selected[0]);
                string normalized = json.Serialize(response);
                if (!group)
                    SendNode(normalized);
                SendWeb(normalized);
            }
        }
        catch (Exception exception)
        {
            if (!closing)
                SendWeb(json.Serialize(new { type = "error", message = exception.Message }));
        }
    }

    /// <summary>
    /// Returns the form's status (0 or 1), 1 when startup throws, or, in verify mode, 2 when
    /// another instance holds the profile lock.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // Setting these switches to false lets the TLS stack use strong cryptography and the
        // system's default protocol versions.
        AppContext.SetSwitch("Switch.System.Net.DontEnableSchUseStrongCrypto", false);
        AppContext.SetSwitch("Switch.System.Net.DontEnableSystemDefaultTlsVersions", false);
        try
        {
            // Set before any window exists, since the DPI awareness context applies process-wide;
            // systems without this export keep the default.
            SetProcessDpiAwarenessContext(new IntPtr(-4));
        }
        catch (EntryPointNotFoundException) { }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // --self-test alone, or --capture with a path, turns on verify mode, which reports errors
        // on standard error; any other arguments open the normal window.
        bool verify = args.Length == 1 && args[0] == "--self-test";
        string capture = null;
        if (args.Length == 2 && args[0] == "--capture")
        {
            verify = true;
            capture = Path.GetFullPath(args[1]);
        }
        try
        {
            string ownerFilename = Path.Combine(StateDirectory(), "desktop.lock");
            // The lock stream stays open until Application.Run returns, so the profile stays
            // claimed for the whole session. Without the lock, a second launch activates the first
            // window and exits.
            using (FileStream owner = LockProfile(ownerFilename))
            {
                if (owner == null)
                {
                    ActivateOwner(ownerFilename);
                    return verify ? 2 : 0;
                }
                using (Desktop desktop = new Desktop(verify, capture))
                {
                    Application.Run(desktop);
                    return desktop.status;
                }
            }
        }
        catch (Exception exception)
        {
            if (verify)
                Console.Error.WriteLine(exception.Message);
            else
                MessageBox.Show(
                    exception.Message,
                    AppTitle,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
            return 1;
        }
    }
}
