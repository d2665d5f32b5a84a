// Stand-in for the WebView2 browser core (Microsoft.Web.WebView2.Core), for machines without
// the Edge WebView2 runtime: no page is rendered and no script runs. Messages posted to the page
// and the outcome of each of the page's lines are written to standard output, one line each.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment
    {
        /// <summary>
        /// Both folders are ignored and no runtime is looked for, so this always succeeds; in
        /// WebView2 they set the browser executable and user-data folders, and CreateAsync fails
        /// where no runtime is installed.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    /// <summary>
    /// Here each setting starts false and changes nothing. In WebView2 every one of these but
    /// IsPasswordAutosaveEnabled starts true, and each one changes how the browser behaves.
    /// </summary>
    public sealed class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
    }

    public sealed class CoreWebView2
    {
        private readonly WinForms.WebView2 view;

        internal CoreWebView2(WinForms.WebView2 view)
        {
            this.view = view;
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            // No script runs here; the id is what the real browser would hand back.
            return Task.FromResult(Guid.NewGuid().ToString());
        }

        public void Navigate(string uri)
        {
            var target = new Uri(uri);
            view.BeginInvoke(new Action(() =>
            {
                var starting = new CoreWebView2NavigationStartingEventArgs { Uri = target.AbsoluteUri };
                NavigationStarting?.Invoke(this, starting);
                if (starting.Cancel)
                {
                    Console.WriteLine("navigation cancelled " + target.AbsoluteUri);
                    // As in WebView2, a cancelled navigation still completes, unsuccessfully.
                    NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { WebErrorStatus = CoreWebView2WebErrorStatus.OperationCanceled });
                    return;
                }
                view.Source = target;
                Console.WriteLine("page " + target.AbsoluteUri);
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = true });
            }));
        }

        public void Reload()
        {
            Navigate(view.Source.AbsoluteUri);
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Console.WriteLine(webMessageAsJson);
        }

        /// <summary>
        /// One line of the page's side, on the UI thread: "{...}" posts that JSON, "navigate URL"
        /// follows a link, "new-window URL" asks for a window, "permission KIND" asks for a
        /// CoreWebView2PermissionKind, "download URL FILE" downloads URL whose body is FILE.
        /// </summary>
        public void FromPage(string line)
        {
            line = line.Trim();
            if (line.StartsWith("{", StringComparison.Ordinal))
            {
                WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = line, Source = view.Source?.AbsoluteUri });
                return;
            }
            string[] words = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            switch (words.Length > 1 ? words[0] : "")
            {
                case "navigate":
                    Navigate(words[1]);
                    break;
                case "new-window":
                    var window = new CoreWebView2NewWindowRequestedEventArgs { Uri = words[1] };
                    NewWindowRequested?.Invoke(this, window);
                    Console.WriteLine("new-window " + (window.Handled ? "handled " : "not handled ") + words[1]);
                    break;
                case "permission":
                    var permission = new CoreWebView2PermissionRequestedEventArgs { PermissionKind = (CoreWebView2PermissionKind)Enum.Parse(typeof(CoreWebView2PermissionKind), words[1]) };
                    PermissionRequested?.Invoke(this, permission);
                    Console.WriteLine("permission " + permission.PermissionKind + " " + permission.State);
                    break;
                case "download" when words.Length == 3:
                    Download(words[1], words[2]);
                    break;
                default:
                    throw new ArgumentException("unknown line: " + line);
            }
        }

        private void Download(string uri, string bodyFile)
        {
            string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            var operation = new CoreWebView2DownloadOperation { Uri = uri, ResultFilePath = Path.Combine(downloads, Path.GetFileName(new Uri(uri).AbsolutePath)) };
            var starting = new CoreWebView2DownloadStartingEventArgs { DownloadOperation = operation, ResultFilePath = operation.ResultFilePath };
            DownloadStarting?.Invoke(this, starting);
            operation.ResultFilePath = starting.ResultFilePath;
            try
            {
                File.Copy(bodyFile, operation.ResultFilePath, true);
                operation.State = CoreWebView2DownloadState.Completed;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                operation.State = CoreWebView2DownloadState.Interrupted;
            }
            Console.WriteLine("download " + operation.ResultFilePath + " " + operation.State);
            operation.OnStateChanged();
        }
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionKind PermissionKind { get; internal set; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string WebMessageAsJson { get; internal set; }
        public string Source { get; internal set; }
    }

    public sealed class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public CoreWebView2DownloadOperation DownloadOperation { get; internal set; }
        public string ResultFilePath { get; set; }
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2DownloadOperation
    {
        public string Uri { get; internal set; }
        public string ResultFilePath { get; internal set; }
        public CoreWebView2DownloadState State { get; internal set; }
        public event EventHandler<object> StateChanged;

        internal void OnStateChanged()
        {
            StateChanged?.Invoke(this, null);
        }
    }

    /// <summary>
    /// Only three members, so their numbers differ from WebView2's much longer enum, where
    /// ConnectionAborted and OperationCanceled come further down.
    /// </summary>
    public enum CoreWebView2WebErrorStatus
    {
        Unknown,
        ConnectionAborted,
        OperationCanceled
    }

    public enum CoreWebView2PermissionKind
    {
        UnknownPermission,
        Microphone,
        Camera,
        Geolocation
    }

    /// <summary>
    /// WebView2 also has Deny. Here a handler can only leave Default or set Allow.
    /// </summary>
    public enum CoreWebView2PermissionState
    {
        Default,
        Allow
    }

    public enum CoreWebView2DownloadState
    {
        InProgress,
        Interrupted,
        Completed
    }
}
