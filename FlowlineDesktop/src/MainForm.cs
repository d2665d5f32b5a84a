/*
 * Hosts the web production app in a borderless WinForms window built around a WebView2 control,
 * and lets the page drive the window through JSON web messages. On load it sets up a per-user
 * WebView2 profile, attaches the browser events, injects a flag script for offline orders and
 * navigates; the window stays fully transparent until a navigation succeeds. Web messages are
 * routed by type: offline-order requests go to OfflineOrderBridge on a worker thread, a
 * download-location request opens a folder picker and saves the choice, and window messages
 * minimize, maximize, close, drag or resize the form from pixel deltas the page sends. Ordinary
 * downloads go to the chosen folder under a unique name, while order reference-photo URLs download
 * to a temporary zip that is extracted into that folder before the page is told the result.
 * Navigations to other web hosts and new-window requests open in the system browser.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace FlowlineDesktop
{
    sealed class MainForm : Form
    {
        /// <summary>
        /// Page loaded once WebView2 is ready; NavigationStarting keeps only its host and that
        /// host's www form inside the app.
        /// </summary>
        private const string StartUrl = "https://production.example/?desktop=1";
        /// <summary>
        /// Windows sends this message to ask for a window's maximized size and position; WndProc
        /// answers it.
        /// </summary>
        private const int WM_GETMINMAXINFO = 0x0024;
        /// <summary>
        /// DWM attribute id for the corner-rounding preference that OnHandleCreated sets.
        /// </summary>
        private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        private readonly WebView2 webView;
        /// <summary>
        /// Created in MainForm_Load after CoreWebView2 exists, together with the web message
        /// handler that uses it.
        /// </summary>
        private OfflineOrderBridge offlineOrders;
        /// <summary>
        /// Form location captured at drag-start; each drag-move adds the page's total deltas to
        /// this point rather than to the current location.
        /// </summary>
        private Point dragStartLocation;
        /// <summary>
        /// Bounds and edge name captured at resize-start; resize-move always recomputes from these,
        /// so its deltas are totals since the start. An empty edge makes resize-move do nothing.
        /// </summary>
        private Rectangle resizeStartBounds;
        private string resizeEdge = "";
        /// <summary>
        /// Set by the first successful navigation; it gates NotifyWindowState and stops later
        /// navigation failures from closing the app.
        /// </summary>
        private bool windowStateReady;
        /// <summary>
        /// Raised by NavigationStarting for reference-photo URLs so the matching
        /// NavigationCompleted can ignore the aborted connection that the download produces.
        /// </summary>
        private bool referenceDownloadNavigationPending;
        /// <summary>
        /// Target folder for ordinary downloads and extracted reference photos; read from the
        /// settings file at startup and replaced when the user picks a folder.
        /// </summary>
        private string downloadDirectory;

        public MainForm()
        {
            Text = "光普瑞生产流程";
            AutoScaleMode = AutoScaleMode.Dpi;
            // Starting size only; FitWindowToWorkingArea resizes the window to the screen at load.
            ClientSize = new Size(1360, 900);
            MinimumSize = new Size(900, 640);
            StartPosition = FormStartPosition.CenterScreen;
            // Without a native border, the page draws its own title bar and sends window messages
            // to move, resize and close the form.
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = true;
            BackColor = Color.FromArgb(244, 246, 242);
            DoubleBuffered = true;
            // Keeps the window invisible until NavigationCompleted sets it to 1, so an empty
            // browser is never shown.
            Opacity = 0;
            downloadDirectory = LoadDownloadDirectory();

            try
            {
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch
            {
                // A failed icon lookup should not stop the app.
            }

            webView = new WebView2();
            webView.Dock = DockStyle.Fill;
            // Matching the form colour avoids a flash before the first page paints.
            webView.DefaultBackgroundColor = BackColor;
            Controls.Add(webView);

            Load += MainForm_Load;
            Resize += MainForm_Resize;
            Activated += MainForm_Activated;
        }

        /// <summary>
        /// The handler is async void, so failures inside the try end in the message box and close
        /// the form instead of escaping.
        /// </summary>
        private async void MainForm_Load(object sender, EventArgs e)
        {
            FitWindowToWorkingArea();

            try
            {
                // Keep browser profile/cache in a per-user writable folder.
                string userDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "FlowlineDesktop",
                    "WebView2");
                Directory.CreateDirectory(userDataFolder);

                // A null browser folder selects the installed WebView2 runtime; the profile and
                // cache go to the folder created above.
                var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
                await webView.EnsureCoreWebView2Async(environment);

                var core = webView.CoreWebView2;
                // Developer tools are off, while context menus, zoom, accelerator keys and
                // autofill behave as in a normal browser.
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.AreDefaultContextMenusEnabled = true;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.IsZoomControlEnabled = true;
                core.Settings.AreBrowserAcceleratorKeysEnabled = true;
                core.Settings.IsPasswordAutosaveEnabled = true;
                core.Settings.IsGeneralAutofillEnabled = true;
                // Handlers are attached before Navigate so the very first navigation, and its
                // possible failure, is observed.
                core.NewWindowRequested += Core_NewWindowRequested;
                core.PermissionRequested += Core_PermissionRequested;
                core.NavigationStarting += Core_NavigationStarting;
                core.NavigationCompleted += Core_NavigationCompleted;
                core.WebMessageReceived += Core_WebMessageReceived;
                core.DownloadStarting += Core_DownloadStarting;
                // The database file sits beside the WebView2 folder, in the app's local data
                // folder.
                offlineOrders = new OfflineOrderBridge(Path.Combine(Path.GetDirectoryName(userDataFolder), "offline-orders.db"));
                // Runs on every new document but sets the flag only in the top frame of the app's
                // root page; it is awaited before Navigate so the first document already gets it.
                await core.AddScriptToExecuteOnDocumentCreatedAsync(
                    "if (window.top === window && location.origin === 'https://production.example' && location.pathname === '/') window.FlowlineDesktopOfflineOrders = true;");

                core.Navigate(StartUrl);
            }
            catch (Exception ex)
            {
                // Reached when the WebView2 runtime is missing or startup throws; the form then
                // closes.
                MessageBox.Show(
                    "无法启动内置浏览器。\n\n请确认 Windows 已安装 Microsoft Edge WebView2 Runtime。\n" +
                    "下载地址：https://developer.microsoft.com/microsoft-edge/webview2/\n\n" +
                    "错误：" + ex.Message,
                    "光普瑞生产流程",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                Close();
            }
        }

        /// <summary>
        /// Clamps the client size to 1360x900 or 48 px less than the working area, never below
        /// 900x640. Example: a 1920x1040 area gives 1360x900; a 1280x720 area gives 1232x672.
        /// </summary>
        private void FitWindowToWorkingArea()
        {
            Rectangle workingArea = Screen.FromControl(this).WorkingArea;
            int width = Math.Max(MinimumSize.Width, Math.Min(1360, Math.Max(900, workingArea.Width - 48)));
            int height = Math.Max(MinimumSize.Height, Math.Min(900, Math.Max(640, workingArea.Height - 48)));
            ClientSize = new Size(width, height);
            // Centers using the outer size, which equals the client size because the form has no
            // border.
            Location = new Point(workingArea.Left + (workingArea.Width - Width) / 2, workingArea.Top + (workingArea.Height - Height) / 2);
            // Maximizing then fills the working area and leaves the taskbar visible.
            MaximizedBounds = workingArea;
        }

        private void Core_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs args)
        {
            if (referenceDownloadNavigationPending)
            {
                // The flag is used once, for the navigation that follows the reference-photo
                // request.
                referenceDownloadNavigationPending = false;
                if (!args.IsSuccess && args.WebErrorStatus == CoreWebView2WebErrorStatus.ConnectionAborted)
                {
                    // Reading the programmatic zip stream can surface this as a navigation error after the
                    // download has been accepted. DownloadOperation.StateChanged remains authoritative.
                    return;
                }
            }
            if (!args.IsSuccess)
            {
                // Only a failed first navigation closes the unseen app. Later ones, such as a
                // cancelled link to another host or a download, leave the window open.
                if (windowStateReady) return;
                MessageBox.Show("应用窗口加载失败。\n\n错误：" + args.WebErrorStatus, "光普瑞生产流程", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }

            // Runs after every successful navigation, so each one also brings the window forward
            // and focuses the browser.
            Opacity = 1;
            Activate();
            webView.Focus();
            windowStateReady = true;
            // Sends the page the current maximized state as soon as messages can be delivered.
            NotifyWindowState();
        }

        private void Core_PermissionRequested(object sender, CoreWebView2PermissionRequestedEventArgs args)
        {
            // Only camera and microphone are granted automatically; other permission kinds keep
            // WebView2's default handling.
            if (args.PermissionKind == CoreWebView2PermissionKind.Microphone ||
                args.PermissionKind == CoreWebView2PermissionKind.Camera)
            {
                args.State = CoreWebView2PermissionState.Allow;
            }
        }

        private void Core_NewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs args)
        {
            // Handled stops WebView2 from opening its own popup; OpenExternal drops URIs that are
            // not http or https.
            args.Handled = true;
            OpenExternal(args.Uri);
        }

        private void Core_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs args)
        {
            // Recomputed on each navigation start, so any later ordinary navigation clears the
            // flag.
            referenceDownloadNavigationPending = IsReferencePhotoUrl(args.Uri);
            // Only http or https targets on a different host are cancelled and handed out; other
            // schemes and the app's own host names stay in the view.
            if (Uri.TryCreate(args.Uri, UriKind.Absolute, out Uri target) &&
                (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps) &&
                !String.Equals(target.Host, "production.example", StringComparison.OrdinalIgnoreCase) &&
                !String.Equals(target.Host, "www.production.example", StringComparison.OrdinalIgnoreCase))
            {
                args.Cancel = true;
                OpenExternal(args.Uri);
            }
        }

        private async void Core_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs args)
        {
            string message = args.WebMessageAsJson;
            // Messages are routed by searching the raw JSON text, so type markers match only when
            // written with no spaces around the colon.
            if (message.IndexOf("\"type\":\"flowline-offline-orders\"", StringComparison.Ordinal) >= 0)
            {
                // The sender is checked before the work and the current page again after it,
                // because the page may navigate while the bridge runs.
                if (!OfflineOrderBridge.IsAllowedPage(args.Source)) return;
                // Runs on the thread pool so database work does not block the UI; the await
                // returns to the UI thread for the reply.
                string response = await Task.Run(() => offlineOrders.Handle(message));
                if (response != null && !IsDisposed && !webView.IsDisposed && webView.Source != null && OfflineOrderBridge.IsAllowedPage(webView.Source.AbsoluteUri))
                    webView.CoreWebView2.PostWebMessageAsJson(response);
                return;
            }

            if (message.Contains("\"type\":\"download-location\""))
            {
                using (var dialog = new FolderBrowserDialog
                {
                    Description = "选择参考图的保存位置",
                    SelectedPath = downloadDirectory,
                    ShowNewFolderButton = true
                })
                {
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                    {
                        try
                        {
                            // The choice is written to the settings file first, so a failed write
                            // keeps the old folder.
                            File.WriteAllText(DownloadSettingsFile(), dialog.SelectedPath);
                            downloadDirectory = dialog.SelectedPath;
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show("下载位置保存失败：" + ex.Message, "光普瑞生产流程", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                }
                // Always replies with the folder in use, whether it changed, the dialog was
                // cancelled or saving failed.
                webView.CoreWebView2.PostWebMessageAsJson("{\"type\":\"download-location\",\"path\":" + JsonString(downloadDirectory) + "}");
                return;
            }

            string action = ReadJsonString(message, "action");
            // A window message needs both the type marker and a non-empty action; unknown actions
            // fall through without effect.
            if (!message.Contains("\"type\":\"window\"") || String.IsNullOrEmpty(action)) return;

            if (action == "minimize")
            {
                WindowState = FormWindowState.Minimized;
            }
            else if (action == "maximize" || action == "toggle-maximize")
            {
                ToggleMaximize();
            }
            else if (action == "close")
            {
                Close();
            }
            else if (action == "drag-start")
            {
                BeginManualDrag();
            }
            else if (action == "drag-move")
            {
                // Missing or non-numeric dx and dy read as 0, which leaves the window at its
                // drag-start location.
                MoveManualDrag(ReadJsonInteger(message, "dx"), ReadJsonInteger(message, "dy"));
            }
            else if (action == "resize-start")
            {
                resizeStartBounds = Bounds;
                resizeEdge = ReadJsonString(message, "edge");
            }
            else if (action == "resize-move")
            {
                MoveManualResize(ReadJsonInteger(message, "dx"), ReadJsonInteger(message, "dy"));
            }
            else if (action == "sync-bounds")
            {
                SynchronizeWebViewBounds();
            }
        }

        private void Core_DownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs args)
        {
            // Ordinary downloads are redirected into the chosen folder under a unique name, and
            // Handled hides the default download UI. If creating the folder fails, the catches
            // leave the arguments as they were, so WebView2 keeps its own path and UI.
            if (!IsReferencePhotoUrl(args.DownloadOperation.Uri))
            {
                try
                {
                    string name = Path.GetFileName(args.DownloadOperation.ResultFilePath);
                    // WebView2's proposed file name is kept; an empty one becomes "download".
                    if (String.IsNullOrWhiteSpace(name)) name = "download";
                    args.ResultFilePath = UniqueDownloadPath(downloadDirectory, name);
                    args.Handled = true;
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                return;
            }

            // A random name keeps concurrent reference downloads from sharing a temp file.
            string tempFile = Path.Combine(Path.GetTempPath(), "flowline-reference-" + Guid.NewGuid().ToString("N") + ".zip");
            args.ResultFilePath = tempFile;
            args.Handled = true;
            CoreWebView2DownloadOperation operation = args.DownloadOperation;
            // InProgress changes are ignored; Completed triggers extraction, and any other final
            // state deletes the temp zip and reports failure to the page.
            operation.StateChanged += delegate(object download, object eventArgs) {
                if (operation.State == CoreWebView2DownloadState.InProgress) return;
                if (operation.State == CoreWebView2DownloadState.Completed) {
                    // Extraction runs off the UI thread; BeginInvoke posts the result back on the
                    // UI thread, where the CoreWebView2 object must be used.
                    Task.Run(() => {
                        try {
                            ExtractReferencePhotos(tempFile);
                            BeginInvoke(new Action(() => webView.CoreWebView2.PostWebMessageAsJson(
                                "{\"type\":\"reference-save\",\"ok\":true,\"path\":" + JsonString(downloadDirectory) + "}")));
                        }
                        catch {
                            BeginInvoke(new Action(() => webView.CoreWebView2.PostWebMessageAsJson("{\"type\":\"reference-save\",\"ok\":false}")));
                        }
                        finally {
                            // The temp zip is removed after success or failure; a failed delete is
                            // ignored.
                            try { File.Delete(tempFile); } catch { }
                        }
                    });
                    return;
                }
                try { File.Delete(tempFile); } catch { }
                webView.CoreWebView2.PostWebMessageAsJson("{\"type\":\"reference-save\",\"ok\":false}");
            };
        }

        /// <summary>
        /// True only for absolute URLs on the app's host names whose path is exactly
        /// /api/orders/&lt;digits&gt;/reference-photos. AbsolutePath excludes the query, so a query
        /// string still matches, but a trailing slash does not.
        /// </summary>
        private static bool IsReferencePhotoUrl(string value)
        {
            Uri target;
            return Uri.TryCreate(value, UriKind.Absolute, out target) &&
                (String.Equals(target.Host, "production.example", StringComparison.OrdinalIgnoreCase) ||
                 String.Equals(target.Host, "www.production.example", StringComparison.OrdinalIgnoreCase)) &&
                Regex.IsMatch(target.AbsolutePath, @"^/api/orders/[0-9]+/reference-photos$");
        }

        /// <summary>
        /// Creates the folder on every call so reading or writing the settings file has a parent
        /// directory.
        /// </summary>
        private static string DownloadSettingsFile()
        {
            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "FlowlineDesktop");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, "download-location.txt");
        }

        /// <summary>
        /// A missing settings file raises FileNotFoundException, an IOException, so the fallback
        /// under the Documents folder is used. The fallback folder is created only later, when a
        /// download or extraction needs it.
        /// </summary>
        private static string LoadDownloadDirectory()
        {
            string fallback = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                "光普瑞订单照片");
            try
            {
                string stored = File.ReadAllText(DownloadSettingsFile()).Trim();
                // A stored path is used only if it is absolute and still exists.
                if (Path.IsPathRooted(stored) && Directory.Exists(stored)) return stored;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return fallback;
        }

        private static string JsonString(string value)
        {
            // Escapes only backslash, quote, CR and LF, and null becomes an empty string.
            // Backslashes go first so the ones added for quotes are not doubled. Example: C:\a
            // becomes "C:\\a".
            return "\"" + (value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n") + "\"";
        }

        /// <summary>
        /// Appends -2, -3 and so on before the extension until the name is free. Example: with
        /// report.pdf present the result is report-2.pdf, and with both present report-3.pdf.
        /// </summary>
        private static string UniqueDownloadPath(string directory, string name)
        {
            Directory.CreateDirectory(directory);
            string target = Path.Combine(directory, name);
            string stem = Path.GetFileNameWithoutExtension(name);
            string extension = Path.GetExtension(name);
            int next = 2;
            while (File.Exists(target)) target = Path.Combine(directory, stem + "-" + (next++) + extension);
            return target;
        }

        private void ExtractReferencePhotos(string zipPath)
        {
            string destination = downloadDirectory;
            Directory.CreateDirectory(destination);
            // Exactly one trailing separator, so the prefix test cannot match a sibling folder
            // whose name merely starts with the same text.
            string safeRoot = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            using (ZipArchive archive = ZipFile.OpenRead(zipPath))
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // Entries with an empty Name are folder entries and are skipped.
                    if (String.IsNullOrEmpty(entry.Name)) continue;
                    string relative = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                    string target = Path.GetFullPath(Path.Combine(destination, relative));
                    // An entry that resolves outside the destination aborts the whole extraction;
                    // files already written stay, and the caller reports failure to the page.
                    if (!target.StartsWith(safeRoot, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("图片压缩包路径无效");
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    if (File.Exists(target))
                    {
                        string directory = Path.GetDirectoryName(target);
                        string stem = Path.GetFileNameWithoutExtension(target);
                        string extension = Path.GetExtension(target);
                        int suffix = 2;
                        // A clashing file gets -2, -3 and so on, based on the clashing name within
                        // its own subfolder.
                        do target = Path.Combine(directory, stem + "-" + (suffix++) + extension); while (File.Exists(target));
                    }
                    // CreateNew throws if a file with that name appears after the check, so an
                    // existing file is never overwritten.
                    using (Stream source = entry.Open()) using (var output = new FileStream(target, FileMode.CreateNew)) source.CopyTo(output);
                }
        }

        private void ToggleMaximize()
        {
            if (WindowState == FormWindowState.Maximized)
            {
                WindowState = FormWindowState.Normal;
            }
            else
            {
                // The working area is read again on each maximize, so the monitor the window is on
                // now is used.
                MaximizedBounds = Screen.FromControl(this).WorkingArea;
                WindowState = FormWindowState.Maximized;
            }
            NotifyWindowState();
        }

        private void BeginManualDrag()
        {
            // Dragging a maximized window first restores it and keeps the cursor at the same
            // relative horizontal position. Example: at width 1920, Left 0 and cursor X 960, the
            // ratio is 0.5; a restored width of 1360 gives Left 280.
            if (WindowState == FormWindowState.Maximized)
            {
                Point cursor = Cursor.Position;
                double cursorRatio = Math.Max(0, Math.Min(1, (cursor.X - Left) / (double)Math.Max(1, Width)));
                Rectangle restored = RestoreBounds;
                WindowState = FormWindowState.Normal;
                // The saved restore size is used only if it meets the minimum size.
                if (restored.Width >= MinimumSize.Width && restored.Height >= MinimumSize.Height) Size = restored.Size;
                Location = new Point(
                    cursor.X - (int)(Width * cursorRatio),
                    Math.Max(Screen.FromPoint(cursor).WorkingArea.Top, cursor.Y - 20));
            }
            dragStartLocation = Location;
        }

        private void MoveManualDrag(int deltaX, int deltaY)
        {
            // Moves are ignored while maximized, and the deltas are applied to the drag-start
            // location.
            if (WindowState == FormWindowState.Maximized) return;
            Location = new Point(dragStartLocation.X + deltaX, dragStartLocation.Y + deltaY);
        }

        /// <summary>
        /// Edge names are matched by substring, so "top-left" moves both edges. Each moved edge is
        /// held at the minimum size. Example: Left 100, Right 1100, minimum width 900, left edge dx
        /// +300 gives left = min(200, 400) = 200, a width of 900.
        /// </summary>
        private void MoveManualResize(int deltaX, int deltaY)
        {
            if (WindowState == FormWindowState.Maximized || String.IsNullOrEmpty(resizeEdge)) return;
            Rectangle start = resizeStartBounds;
            int left = start.Left;
            int top = start.Top;
            int right = start.Right;
            int bottom = start.Bottom;

            if (resizeEdge.IndexOf("left", StringComparison.Ordinal) >= 0)
                left = Math.Min(start.Right - MinimumSize.Width, start.Left + deltaX);
            if (resizeEdge.IndexOf("right", StringComparison.Ordinal) >= 0)
                right = Math.Max(start.Left + MinimumSize.Width, start.Right + deltaX);
            if (resizeEdge.IndexOf("top", StringComparison.Ordinal) >= 0)
                top = Math.Min(start.Bottom - MinimumSize.Height, start.Top + deltaY);
            if (resizeEdge.IndexOf("bottom", StringComparison.Ordinal) >= 0)
                bottom = Math.Max(start.Top + MinimumSize.Height, start.Bottom + deltaY);

            Bounds = Rectangle.FromLTRB(left, top, right, bottom);
        }

        private void NotifyWindowState()
        {
            // Skipped before the first successful navigation, when the page could not receive the
            // message.
            if (!windowStateReady || webView.CoreWebView2 == null)
            {
                return;
            }
            try
            {
                webView.CoreWebView2.PostWebMessageAsJson(
                    "{\"type\":\"window-state\",\"maximized\":" + (WindowState == FormWindowState.Maximized ? "true" : "false") + "}");
            }
            catch
            {
                // The page may be navigating; the next state notification will correct it.
            }
        }

        private void SynchronizeWebViewBounds()
        {
            if (webView.IsDisposed || IsDisposed)
            {
                return;
            }

            // Layout runs first, then the browser is set to the full client area; a zero-sized
            // area, as when minimized, is skipped.
            PerformLayout();
            Rectangle bounds = ClientRectangle;
            if (bounds.Width < 1 || bounds.Height < 1)
            {
                return;
            }

            webView.Bounds = bounds;
            webView.BringToFront();
        }

        private void MainForm_Resize(object sender, EventArgs e)
        {
            SynchronizeWebViewBounds();
            NotifyWindowState();
        }

        private void MainForm_Activated(object sender, EventArgs e)
        {
            SynchronizeWebViewBounds();
        }

        protected override bool ProcessCmdKey(ref Message message, Keys keyData)
        {
            // F5 reloads the page and is reported as handled, so the key goes no further; a reload
            // before the browser exists throws and is ignored.
            if (keyData == Keys.F5)
            {
                try
                {
                    webView.CoreWebView2.Reload();
                }
                catch
                {
                }
                return true;
            }
            return base.ProcessCmdKey(ref message, keyData);
        }

        /// <summary>
        /// The field order follows the Win32 MINMAXINFO layout, because the struct is read from and
        /// written back to LParam directly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MINMAXINFO
        {
            public POINT ptReserved;
            public POINT ptMaxSize;
            public POINT ptMaxPosition;
            public POINT ptMinTrackSize;
            public POINT ptMaxTrackSize;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int X;
            public int Y;
        }

        /// <summary>
        /// With PreserveSig, failures come back as an HRESULT instead of an exception; the catch
        /// handles a missing DLL or entry point.
        /// </summary>
        [DllImport("dwmapi.dll", PreserveSig = true)]
        private static extern int DwmSetWindowAttribute(IntPtr handle, int attribute, ref int value, int valueSize);

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            try
            {
                int cornerPreference = 2; // Round
                DwmSetWindowAttribute(Handle, DWMWA_WINDOW_CORNER_PREFERENCE, ref cornerPreference, sizeof(int));
            }
            catch
            {
                // Non-Windows 11 systems simply keep the standard window geometry.
            }
        }

        protected override void WndProc(ref Message message)
        {
            // Native rounded windows can still cover the work area while maximized. Constrain the
            // OS zoom bounds to the monitor work area so the taskbar remains visible.
            if (message.Msg == WM_GETMINMAXINFO)
            {
                MINMAXINFO info = (MINMAXINFO)Marshal.PtrToStructure(message.LParam, typeof(MINMAXINFO));
                Screen screen = Screen.FromHandle(Handle);
                Rectangle area = screen.WorkingArea;
                // The position is relative to the monitor's own origin, not the virtual screen.
                info.ptMaxPosition.X = area.Left - screen.Bounds.Left;
                info.ptMaxPosition.Y = area.Top - screen.Bounds.Top;
                info.ptMaxSize.X = area.Width;
                info.ptMaxSize.Y = area.Height;
                Marshal.StructureToPtr(info, message.LParam, false);
                // Returning without calling the base handler keeps the default processing from
                // replacing these values, and a zero result marks the message as handled.
                message.Result = IntPtr.Zero;
                return;
            }
            base.WndProc(ref message);
        }

        /// <summary>
        /// Returns the raw text after "property":" up to the next double quote, with no escape
        /// decoding, or "" if the property is not found. Example: {"action":"drag-move"} gives
        /// drag-move.
        /// </summary>
        private static string ReadJsonString(string message, string property)
        {
            string token = "\"" + property + "\":\"";
            int start = message.IndexOf(token, StringComparison.Ordinal);
            if (start < 0) return "";
            start += token.Length;
            int end = message.IndexOf('"', start);
            return end < start ? "" : message.Substring(start, end - start);
        }

        /// <summary>
        /// Reads an optional minus followed by digits; no digits, an overflow or a missing property
        /// gives 0. Example: "dx":-15 gives -15 and "dx":1.5 gives 1.
        /// </summary>
        private static int ReadJsonInteger(string message, string property)
        {
            string token = "\"" + property + "\":";
            int start = message.IndexOf(token, StringComparison.Ordinal);
            if (start < 0) return 0;
            start += token.Length;
            int end = start;
            if (end < message.Length && message[end] == '-') end++;
            while (end < message.Length && Char.IsDigit(message[end])) end++;
            int value;
            return Int32.TryParse(message.Substring(start, end - start), out value) ? value : 0;
        }

        private static void OpenExternal(string url)
        {
            Uri target;
            // Relative URLs and any scheme other than http or https are ignored rather than passed
            // to the shell.
            if (!Uri.TryCreate(url, UriKind.Absolute, out target) ||
                (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps))
            {
                return;
            }
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch
            {
                // Browsers can be unavailable on stripped-down Windows installations.
            }
        }
    }
}
