using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using Xunit;

/// <summary>
/// Salt UI.exe started as a user starts it, under Mono with the WebView2 stand-in: its standard
/// input stands in for the page's script, and what it posts to the page is printed.
/// </summary>
public class DesktopTests
{
    private static readonly string App = Path.Combine(Programs.AppDirectory, "Salt UI.exe");
    /// <summary>
    /// This text matches the report WindowsUpdates.Start makes when no feed was accepted, so every
    /// normal start is expected to print it.
    /// </summary>
    private const string Disabled =
        "{\"type\":\"windowsUpdate\",\"phase\":\"disabled\",\"message\":\"This build has no signed update channel.\",\"canCheck\":false,\"canInstall\":false,\"version\":\"1.0.0\"}";

    /// <summary>
    /// Opens the workspace on a new profile and waits until the page has loaded.
    /// </summary>
    private static Programs Open()
    {
        var app = new Programs(App, "", Programs.TempDirectory());
        // The update status is used as the sign that the page has loaded, and a different status
        // fails the test at once.
        Assert.Equal(Disabled, app.WaitFor("windowsUpdate", 60));
        return app;
    }

    private static void Close(Programs app)
    {
        app.Send("{\"type\":\"windowClose\"}");
        Assert.Equal(0, app.Exit());
    }

    /// <summary>
    /// Sends each request in turn and checks the next printed line of its answer's type.
    /// </summary>
    private static void Exchange(Programs app, params string[] requestsAndAnswers)
    {
        // Requests and answers alternate, so the array length is expected to be even.
        for (int step = 0; step < requestsAndAnswers.Length; step += 2)
        {
            string answer = requestsAndAnswers[step + 1];
            app.Send(requestsAndAnswers[step]);
            // The type key is the answer's text up to its first comma or space. For example,
            // {"type":"windowState","maximized":true} gives {"type":"windowState", and "permission
            // microphone Deny" gives "permission". An answer with neither a comma nor a space
            // would make Substring throw.
            Assert.Equal(answer, app.WaitFor(answer.Substring(0, answer.IndexOfAny(new[] { ',', ' ' }))));
        }
    }

    [Fact]
    public void OpensTheWorkspaceWithItsBackendAndUpdateStatus()
    {
        string state = Programs.TempDirectory();
        using (var app = new Programs(App, "", state))
        {
            // The backend's first line may reach the page before or after the update status.
            string[] lines = { app.WaitFor("{", 60), app.WaitFor("{") };
            Assert.Contains(Disabled, lines);
            Assert.Contains("{\"type\":\"init\",\"requestType\":\"ready\"}", lines);
            // The lock file in the state directory is expected to hold the running app's process
            // id.
            Assert.Equal(app.Id.ToString(), File.ReadAllText(Path.Combine(state, "desktop.lock")));
            Assert.True(Directory.Exists(Path.Combine(state, "WebView2")));
            Close(app);
        }
    }

    [Fact]
    public void PageMessagesReachTheBackendButRepliesAndUpdateRequestsDoNot()
    {
        using (Programs app = Open())
        {
            // None of these page messages may be forwarded to the backend; since the next received
            // line has to be the ping's, a forwarded one would make the assertion below fail.
            foreach (string type in new[] { "workspace", "file", "pickerCancelled", "workspaceGroupFolder", "modelFile", "checkWindowsUpdate", "installWindowsUpdate" })
                app.Send("{\"type\":\"" + type + "\",\"path\":\"/etc\"}");
            app.Send("{\"type\":\"ping\",\"n\":1}");
            Assert.Equal("{\"type\":\"received\",\"request\":{\"type\":\"ping\",\"n\":1}}", app.WaitFor("received"));
            // A line that is not JSON is still passed on as a web message, and the app has to
            // answer it with an error rather than crash.
            app.Send("not json");
            Assert.Contains("\"type\":\"error\"", app.WaitFor("error"));
            Close(app);
        }
    }

    [Fact]
    public void WindowCommandsMaximizeRestoreMinimizeAndClose()
    {
        // The window commands need a window manager to act on, so metacity replaces the running
        // one; the finally block kills it even when an assertion fails.
        using (Process manager = Process.Start(new ProcessStartInfo("metacity", "--replace") { UseShellExecute = false }))
        using (Programs app = Open())
        {
            try
            {
                // The pause gives the window manager time to start before the first command.
                Thread.Sleep(1000);
                // A second maximize restores the window, and minimizing reports maximized as
                // false.
                Exchange(
                    app,
                    "{\"type\":\"windowMaximize\"}", "{\"type\":\"windowState\",\"maximized\":true}",
                    "{\"type\":\"windowMaximize\"}", "{\"type\":\"windowState\",\"maximized\":false}",
                    "{\"type\":\"windowMinimize\"}", "{\"type\":\"windowState\",\"maximized\":false}"
                );
                Close(app);
            }
            finally
            {
                manager.Kill();
            }
        }
    }

    [Fact]
    public void MicrophoneIsAllowedOnlyWhileDictationIsArmed()
    {
        using (Programs app = Open())
        {
            Exchange(
                app,
                "permission microphone", "permission microphone Deny",
                "{\"type\":\"armDictation\",\"requestId\":5}", "{\"type\":\"dictationReady\",\"requestId\":5}",
                "permission microphone", "permission microphone Allow",
                "permission camera", "permission camera Deny",
                "{\"type\":\"disarmDictation\",\"requestId\":6}", "{\"type\":\"done\",\"requestId\":6}",
                "permission microphone", "permission microphone Deny"
            );
            Close(app);
        }
    }

    /// <summary>
    /// Waits for a dialog titled title, then types text into it, or presses Escape when text is null.
    /// </summary>
    private static void Answer(string title, string text)
    {
        string window = "";
        // This polls up to 100 times at 200 ms, so a dialog has about 20 seconds to appear; an
        // empty search result keeps the loop going.
        for (int poll = 0; poll < 100 && window.Length == 0; poll++)
        {
            Thread.Sleep(200);
            var search = new ProcessStartInfo("xdotool", "search --onlyvisible --name \"" + title + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            using (Process process = Process.Start(search))
                window = process.StandardOutput.ReadToEnd().Trim().Split('\n')[0];
        }
        Assert.NotEqual("", window);
        if (text != null)
            Programs.Run("xdotool", "type --window " + window + " --delay 20 \"" + text + "\"");
        Programs.Run("xdotool", "key --window " + window + (text == null ? " Escape" : " Return"));
    }

    [Fact]
    public void PickersAnswerThePageAndTheBackend()
    {
        string root = Programs.TempDirectory();
        string file = Path.Combine(root, "notes.txt");
        File.WriteAllText(file, "notes");
        using (Programs app = Open())
        {
            app.Send("{\"type\":\"chooseFile\",\"requestId\":1}");
            // The full path is typed into the file dialog, and the same path must come back in the
            // answer.
            Answer("Choose a file", file);
            string chosen = "{\"requestId\":1,\"type\":\"file\",\"path\":\"" + file + "\"}";
            // The chosen file is posted to the page under requestId 1 and is also forwarded to the
            // backend, which echoes it in a received line.
            Assert.Equal(chosen, app.WaitFor("\"file\""));
            Assert.Equal("{\"type\":\"received\",\"request\":" + chosen + "}", app.WaitFor("received"));
            app.Send("{\"type\":\"chooseWorkspaceKnowledgeFiles\",\"requestId\":2,\"root\":\"" + root + "\"}");
            // The request carries root, so the bare name typed here is expected back as the full
            // path under that folder.
            Answer("Choose files to index", "notes.txt");
            Assert.Equal(
                "{\"requestId\":2,\"type\":\"workspaceKnowledgeFiles\",\"paths\":[\"" + file + "\"]}",
                app.WaitFor("workspaceKnowledgeFiles")
            );
            app.Send("{\"type\":\"chooseWorkspaceGroupFiles\",\"requestId\":3}");
            Answer("Choose Workspace references", file);
            // Only the type and paths are checked for this answer, so the other fields in the line
            // may appear in any order.
            Assert.Contains("\"type\":\"workspaceGroupFiles\",\"paths\":[\"" + file + "\"]", app.WaitFor("requestId\":3"));
            int id = 4;
            foreach (string[] picker in new[]
            {
                new[] { "chooseModelFile", "Choose a GGUF model" },
                new[] { "chooseFolder", "Browse For Folder" },
                new[] { "chooseWorkspaceGroupFolder", "Browse For Folder" },
            })
            {
                app.Send("{\"type\":\"" + picker[0] + "\",\"requestId\":" + id + "}");
                Answer(picker[1], null);
                // Escape cancels each dialog, which has to answer pickerCancelled with its own id.
                // The id++ inside the WaitFor argument gives the three pickers ids 4, 5 and 6.
                Assert.Equal("{\"requestId\":" + id + ",\"type\":\"pickerCancelled\"}", app.WaitFor("requestId\":" + id++));
            }
            app.Send("{\"type\":\"ping\"}");
            // The next received line has to be the ping's, so none of the replies after the first
            // file choice may have been forwarded to the backend.
            Assert.Equal("{\"type\":\"received\",\"request\":{\"type\":\"ping\"}}", app.WaitFor("received"));
            Close(app);
        }
    }

    [Fact]
    public void NavigationAwayFromThePageIsCancelled()
    {
        using (Programs app = Open())
        {
            app.Send("navigate https://example.com/");
            app.Send("navigate https://saltshard.local/desktop/web/other.html");
            app.Send("{\"type\":\"armDictation\",\"requestId\":1}");
            app.WaitFor("dictationReady");
            Close(app);
        }
    }

    [Fact]
    public void SelfTestPassesOnceThePageAndBackendAreReady()
    {
        // With --self-test the app is expected to exit with code 0 once the backend has sent init.
        using (var app = new Programs(App, "--self-test", Programs.TempDirectory()))
        {
            app.WaitFor("init");
            Assert.Equal(0, app.Exit());
        }
    }

    [Fact]
    public void CaptureWritesAPictureOfThePage()
    {
        string picture = Path.Combine(Programs.TempDirectory(), "page.png");
        // With --capture the app is expected to write the picture to the given path and exit with
        // code 0 on its own.
        using (var app = new Programs(App, "--capture \"" + picture + "\"", Programs.TempDirectory()))
            Assert.Equal(0, app.Exit());
        using (var image = new Bitmap(picture))
        {
            Color background = image.GetPixel(0, 0);
            int text = 0;
            for (int x = 0; x < 300; x++)
                for (int y = 0; y < 40; y++)
                    if (image.GetPixel(x, y) != background)
                        text++;
            Assert.True(text > 100);
        }
    }

    /// <summary>
    /// A copy of the app with the given backend script, and with the page only when page is true.
    /// </summary>
    private static string AppWith(bool page, string host)
    {
        string directory = Programs.TempDirectory();
        foreach (string name in new[] { "Salt UI.exe", "WebView2.dll" })
            File.Copy(Path.Combine(Programs.AppDirectory, name), Path.Combine(directory, name));
        foreach (string folder in new[] { "www/desktop/web", "app/desktop", "runtime/node" })
            Directory.CreateDirectory(Path.Combine(directory, folder));
        if (page)
            File.Copy(Path.Combine(Programs.AppDirectory, "www/desktop/web/index.html"), Path.Combine(directory, "www/desktop/web/index.html"));
        File.WriteAllText(Path.Combine(directory, "app/desktop/host.cjs"), host);
        // A symbolic link is used so that the runtime is not copied for each case.
        Programs.Run("ln", "-s \"" + Path.Combine(Programs.AppDirectory, "runtime/node/node.exe") + "\" \"" + Path.Combine(directory, "runtime/node/node.exe") + "\"");
        return directory;
    }

    /// <summary>
    /// The cases cover a missing page, a backend that prints a line that is not JSON, a backend
    /// that exits at once, and a backend that never answers. Each has to fail the self-test with
    /// exit code 1 and its own message in the app's error output.
    /// </summary>
    [Theory]
    [InlineData(false, "", "Extract the entire Windows ZIP, then open Salt UI.exe.")]
    [InlineData(true, "console.log('not json'); setInterval(() => {}, 1000);", "The workspace backend returned an invalid message.")]
    [InlineData(true, "process.exit(0);", "The workspace backend stopped. Reopen Salt UI to restart it.")]
    [InlineData(true, "setInterval(() => {}, 1000);", "Desktop verification timed out.")]
    public void SelfTestReportsAFailedStart(bool page, string host, string message)
    {
        using (var app = new Programs(Path.Combine(AppWith(page, host), "Salt UI.exe"), "--self-test", Programs.TempDirectory()))
        {
            Assert.Equal(1, app.Exit());
            Assert.Contains(message, app.Error);
        }
    }
}
