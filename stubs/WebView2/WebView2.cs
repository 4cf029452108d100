/*
 * Stand-in for the Edge WebView2 runtime and its WinForms control (NuGet Microsoft.Web.WebView2),
 * which cannot run off Windows. It renders no HTML and runs no script: a navigation to a mapped
 * virtual host shows the page's visible text, web messages posted to the page are shown under it
 * and printed to standard output, and each line of standard input stands in for the page's script:
 * a JSON text is a web message from the page, "navigate URL" a clicked link, and "permission KIND"
 * a permission request, whose answer is printed as "permission KIND STATE".
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        internal string pageText = "";
        internal readonly List<string> log = new List<string>();

        public WebView2()
        {
            DoubleBuffered = true;
            ForeColor = Color.Gainsboro;
        }

        public Color DefaultBackgroundColor
        {
            get { return BackColor; }
            set { BackColor = value; }
        }

        public CoreWebView2CreationProperties CreationProperties { get; set; }

        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// This stub completes at once and never throws WebView2RuntimeNotFoundException, unlike
        /// the real control, which starts the browser runtime asynchronously and throws that
        /// exception when no runtime is installed. This stub also starts the thread that reads
        /// standard input.
        /// </summary>
        public Task EnsureCoreWebView2Async()
        {
            if (CoreWebView2 == null)
            {
                if (CreationProperties != null && CreationProperties.UserDataFolder != null)
                    Directory.CreateDirectory(CreationProperties.UserDataFolder);
                CoreWebView2 = new CoreWebView2(this);
                new Thread(ReadInput) { IsBackground = true }.Start();
            }
            return Task.FromResult(0);
        }

        /// <summary>
        /// Hands each line of standard input to the UI thread; the end of input changes nothing.
        /// </summary>
        private void ReadInput()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                string input = line.Trim();
                if (input.Length == 0)
                    continue;
                try
                {
                    BeginInvoke((Action)(() => CoreWebView2.Script(input)));
                }
                catch (InvalidOperationException)
                {
                    return;
                }
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            string shown = pageText;
            if (log.Count > 0)
                shown += Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, log);
            TextRenderer.DrawText(
                e.Graphics,
                shown,
                Font,
                new Rectangle(12, 12, Math.Max(0, Width - 24), Math.Max(0, Height - 24)),
                ForeColor,
                TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix
            );
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        private readonly Microsoft.Web.WebView2.WinForms.WebView2 view;
        private readonly Dictionary<string, string> hosts = new Dictionary<string, string>(
            StringComparer.OrdinalIgnoreCase
        );
        private string source = "about:blank";

        internal CoreWebView2(Microsoft.Web.WebView2.WinForms.WebView2 view)
        {
            this.view = view;
            Settings = new CoreWebView2Settings();
        }

        public CoreWebView2Settings Settings { get; private set; }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
#pragma warning disable 67 // declared, and never raised here
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> FrameNavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
#pragma warning restore 67
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        /// <summary>
        /// accessKind is ignored in this stub, so every mapped folder is served the same way, while
        /// the real control uses it to decide cross-origin access to the folder.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(
            string hostName,
            string folderPath,
            CoreWebView2HostResourceAccessKind accessKind
        )
        {
            hosts[hostName] = folderPath;
        }

        public void Navigate(string uri)
        {
            view.BeginInvoke((Action)(() => Load(uri)));
        }

        /// <summary>
        /// A host with no folder mapping fails here with HostNameNotResolved, whereas the real
        /// control loads such an address from the network.
        /// </summary>
        private void Load(string address)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = address };
            if (NavigationStarting != null)
                NavigationStarting(this, starting);
            var completed = new CoreWebView2NavigationCompletedEventArgs
            {
                WebErrorStatus = CoreWebView2WebErrorStatus.OperationCanceled,
            };
            Uri uri;
            string folder;
            if (starting.Cancel) { }
            else if (
                !Uri.TryCreate(address, UriKind.Absolute, out uri)
                || !hosts.TryGetValue(uri.Host, out folder)
            )
                completed.WebErrorStatus = CoreWebView2WebErrorStatus.HostNameNotResolved;
            else
            {
                string file = Path.GetFullPath(
                    Path.Combine(folder, Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/'))
                );
                completed.WebErrorStatus = CoreWebView2WebErrorStatus.Unknown;
                if (File.Exists(file))
                {
                    view.pageText = VisibleText(File.ReadAllText(file));
                    view.Invalidate();
                    source = uri.AbsoluteUri;
                    completed.IsSuccess = true;
                }
            }
            if (NavigationCompleted != null)
                NavigationCompleted(this, completed);
        }

        /// <summary>
        /// The text a reader sees: scripts, styles, the title and every tag left out.
        /// </summary>
        private static string VisibleText(string html)
        {
            string text = Regex.Replace(
                html,
                @"<(script|style|title)\b.*?</\1\s*>|<!--.*?-->",
                "",
                RegexOptions.Singleline | RegexOptions.IgnoreCase
            );
            text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", " "));
            return Regex.Replace(text, @"\s+", " ").Trim();
        }

        /// <summary>
        /// Runs one line of standard input as the page's script would.
        /// </summary>
        internal void Script(string line)
        {
            if (line.StartsWith("navigate ", StringComparison.Ordinal))
            {
                Load(line.Substring(9).Trim());
                return;
            }
            if (line.StartsWith("permission ", StringComparison.Ordinal))
            {
                string kind = line.Substring(11).Trim();
                CoreWebView2PermissionKind parsed;
                if (!Enum.TryParse(kind, true, out parsed))
                    parsed = CoreWebView2PermissionKind.UnknownPermission;
                var request = new CoreWebView2PermissionRequestedEventArgs
                {
                    PermissionKind = parsed,
                    Uri = source,
                };
                if (PermissionRequested != null)
                    PermissionRequested(this, request);
                Console.WriteLine("permission " + kind + " " + request.State);
                return;
            }
            if (WebMessageReceived != null)
                WebMessageReceived(
                    this,
                    new CoreWebView2WebMessageReceivedEventArgs
                    {
                        Source = source,
                        WebMessageAsJson = line,
                    }
                );
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            view.log.Add(webMessageAsJson);
            view.Invalidate();
            Console.WriteLine(webMessageAsJson);
        }

        /// <summary>
        /// This stub runs no script. It answers "true" when page text was loaded and "false"
        /// otherwise, whereas the real method runs the JavaScript and returns its result as JSON.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            return Task.FromResult(view.pageText.Length > 0 ? "true" : "false");
        }

        /// <summary>
        /// This stub draws the control's own painted text through DrawToBitmap instead of capturing
        /// rendered web content as the real method does.
        /// </summary>
        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            using (var image = new Bitmap(Math.Max(1, view.Width), Math.Max(1, view.Height)))
            {
                view.DrawToBitmap(image, new Rectangle(0, 0, image.Width, image.Height));
                image.Save(
                    imageStream,
                    imageFormat == CoreWebView2CapturePreviewImageFormat.Png
                        ? ImageFormat.Png
                        : ImageFormat.Jpeg
                );
            }
            return Task.FromResult(0);
        }
    }

    public class CoreWebView2CreationProperties
    {
        public string UserDataFolder { get; set; }
    }

    /// <summary>
    /// These settings are stored but never read in this stub, so turning off IsWebMessageEnabled,
    /// for instance, still lets messages through, unlike in the real control.
    /// </summary>
    public class CoreWebView2Settings
    {
        public bool AreHostObjectsAllowed { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool IsWebMessageEnabled { get; set; }
        public bool AreDefaultScriptDialogsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsNonClientRegionSupportEnabled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionKind PermissionKind { get; internal set; }
        public string Uri { get; internal set; }
        public CoreWebView2PermissionState State { get; set; }
        public bool SavesInProfile { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string Source { get; internal set; }
        public string WebMessageAsJson { get; internal set; }
    }

    public class WebView2RuntimeNotFoundException : Exception { }

    public enum CoreWebView2HostResourceAccessKind
    {
        Deny,
        Allow,
        DenyCors,
    }

    public enum CoreWebView2PermissionKind
    {
        UnknownPermission,
        Microphone,
        Camera,
        Geolocation,
        Notifications,
        OtherSensors,
        ClipboardRead,
    }

    public enum CoreWebView2PermissionState
    {
        Default,
        Allow,
        Deny,
    }

    public enum CoreWebView2WebErrorStatus
    {
        Unknown = 0,
        HostNameNotResolved = 13,
        OperationCanceled = 14,
    }

    public enum CoreWebView2CapturePreviewImageFormat
    {
        Png,
        Jpeg,
    }
}
