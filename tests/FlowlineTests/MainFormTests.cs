using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using FlowlineDesktop;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace FlowlineTests
{
    /// <summary>
    /// Each test runs a shown MainForm with the WebView2 stand-in on the tests' one UI thread, its
    /// folders in a temporary place and the stand-in's output captured.
    /// </summary>
    public sealed class MainFormTests : IDisposable
    {
        /// <summary>
        /// Run waits for "page " plus this URL before each body starts. Several asserts also
        /// compare the view's Source with it.
        /// </summary>
        private const string StartUrl = "https://production.example/?desktop=1";
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder. Dispose
        /// removes it recursively.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "flowline-form-" + Guid.NewGuid().ToString("N"));
        private readonly string downloads;
        /// <summary>
        /// These three are set by Run on the UI thread just before body runs, and the helpers below
        /// read them there.
        /// </summary>
        private StringWriter output;
        private MainForm form;
        private CoreWebView2 page;

        public MainFormTests()
        {
            downloads = Path.Combine(folder, "saved");
            Directory.CreateDirectory(downloads);
            // This environment variable and Console.SetOut in Run affect the whole process. They
            // stay apart between tests only because the assembly-wide CollectionBehavior setting
            // turns off parallel runs.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(folder, "data"));
            Directory.CreateDirectory(Path.Combine(folder, "data", "FlowlineDesktop"));
            // The file holds just the folder path. DownloadLocationRepliesWithTheSavedFolder
            // expects this exact path back.
            File.WriteAllText(Path.Combine(folder, "data", "FlowlineDesktop", "download-location.txt"), downloads);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        // Mono's WindowsFormsSynchronizationContext posts to the first UI thread it saw, so every
        // form runs on this one thread, as in the program.
        private static readonly BlockingCollection<Action> uiThread = StartUiThread();

        /// <summary>
        /// Runs once per AppDomain through the static initializer. The thread consumes queued
        /// actions until the process ends, and as a background thread it does not keep the process
        /// alive. It is STA, as WinForms UI threads are.
        /// </summary>
        private static BlockingCollection<Action> StartUiThread()
        {
            var work = new BlockingCollection<Action>();
            var thread = new Thread(() =>
            {
                foreach (Action action in work.GetConsumingEnumerable()) action();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }

        /// <summary>
        /// Blocks the test thread until the queued action has run. Any exception is rethrown here
        /// with ExceptionDispatchInfo, which keeps its original stack trace for xUnit. done.Set
        /// comes after the catch, so a failing body still releases the wait.
        /// </summary>
        private void Run(Action body)
        {
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                uiThread.Add(() =>
                {
                    try
                    {
                        // A fresh writer per test means Lines sees only this test's output.
                        output = new StringWriter();
                        Console.SetOut(output);
                        using (form = new MainForm())
                        {
                            form.Show();
                            WaitFor("page " + StartUrl);
                            // The test relies on the browser control being the form's first
                            // control. Anything else makes this cast throw.
                            page = ((WebView2)form.Controls[0]).CoreWebView2;
                            body();
                        }
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }
                    done.Set();
                });
                done.Wait();
            }
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        private string[] Lines()
        {
            // Reads the whole buffer on each call. Counts therefore include every earlier line,
            // such as both "page" lines in the F5 test.
            return output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Returns when done is true or the time runs out, without failing either way. Callers
        /// assert afterwards, so a timeout shows up as a failed assertion. Pump(() =&gt; false, n)
        /// simply runs the loop for n milliseconds.
        /// </summary>
        private void Pump(Func<bool> done, int milliseconds = 10000)
        {
            DateTime until = DateTime.Now.AddMilliseconds(milliseconds);
            while (!done() && DateTime.Now < until)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        private void WaitFor(string line)
        {
            Pump(() => Lines().Contains(line));
            Assert.Contains(line, Lines());
        }

        private void Window(string action, string fields = "")
        {
            // Builds, for example, {"type":"window","action":"drag-move","dx":10,"dy":5}, so
            // fields must begin with a comma. The 100 ms pump lets queued messages run before the
            // caller checks the form.
            page.FromPage("{\"type\":\"window\",\"action\":\"" + action + "\"" + fields + "}");
            Pump(() => false, 100);
        }

        // Closes any dialog that body opens, as a user would, so a modal one cannot hold the thread.
        private void ClosingDialogs(Action body)
        {
            // A WinForms timer ticks through the message loop, so it still fires inside a modal
            // dialog's own loop. Each tick closes every open form other than the test's. ToArray
            // takes a snapshot because closing changes OpenForms.
            using (var closeDialog = new System.Windows.Forms.Timer { Interval = 200 })
            {
                closeDialog.Tick += (sender, args) =>
                {
                    foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(open => open != form).ToArray()) dialog.Close();
                };
                closeDialog.Start();
                body();
            }
        }

        private string Zip(string name, params string[] entries)
        {
            string path = Path.Combine(folder, name);
            using (ZipArchive archive = ZipFile.Open(path, ZipArchiveMode.Create))
                foreach (string entry in entries)
                    using (var writer = new StreamWriter(archive.CreateEntry(entry).Open())) writer.Write(entry);
            return path;
        }

        [Fact]
        public void StartShowsTheStartPageAndF5ReloadsIt()
        {
            Run(() =>
            {
                // The shown form is expected to be fully opaque once the start page has loaded.
                Assert.Equal(1, form.Opacity);
                WaitFor("{\"type\":\"window-state\",\"maximized\":false}");
                // WM_KEYDOWN, handed to the form as the message loop does.
                var f5 = Message.Create(form.Handle, 0x0100, (IntPtr)Keys.F5, IntPtr.Zero);
                // PreProcessMessage returning true means the form took the key. The reload then
                // goes through Navigate's BeginInvoke, so the second "page" line appears only
                // while pumping.
                Assert.True(form.PreProcessMessage(ref f5));
                Pump(() => Lines().Count(line => line == "page " + StartUrl) == 2);
                Assert.Equal(2, Lines().Count(line => line == "page " + StartUrl));
            });
        }

        [Fact]
        public void OtherHostsLeaveTheViewWhereItIs()
        {
            Run(() =>
            {
                // The cancelled navigation completes unsuccessfully, and the app stays open.
                ClosingDialogs(() =>
                {
                    // The app's NavigationStarting handler is expected to cancel this, and
                    // ClosingDialogs closes whatever it shows.
                    page.FromPage("navigate https://elsewhere.example/help");
                    WaitFor("navigation cancelled https://elsewhere.example/help");
                    Pump(() => false, 500);
                });
                Assert.False(form.IsDisposed);
                Assert.Equal(StartUrl, ((WebView2)form.Controls[0]).Source.AbsoluteUri);
                // FromPage handles new-window synchronously, so its output line can be checked
                // without pumping. "handled" means a handler set Handled.
                page.FromPage("new-window https://elsewhere.example/help");
                Assert.Contains("new-window handled https://elsewhere.example/help", Lines());
            });
        }

        [Fact]
        public void OnlyCameraAndMicrophoneAreAllowed()
        {
            Run(() =>
            {
                page.FromPage("permission Camera");
                page.FromPage("permission Microphone");
                page.FromPage("permission Geolocation");
                Assert.Equal(new[] { "permission Camera Allow", "permission Microphone Allow", "permission Geolocation Default" }, Lines().Skip(Lines().Length - 3));
            });
        }

        [Fact]
        public void WindowControlsMoveResizeAndClose()
        {
            Run(() =>
            {
                Rectangle start = form.Bounds;
                // Without a resize-start first, a resize-move is expected to change nothing.
                Window("resize-move", ",\"dx\":-50,\"dy\":-50");
                Assert.Equal(start, form.Bounds);

                Window("drag-start");
                Window("drag-move", ",\"dx\":10,\"dy\":5");
                Window("drag-move", ",\"dx\":-30,\"dy\":-20");
                // The drag offsets are measured from drag-start, not added up. The moves (10,5)
                // then (-30,-20) end at start minus (30,20), where adding them would give minus
                // (20,15).
                Assert.Equal(new Point(start.X - 30, start.Y - 20), form.Location);

                Rectangle moved = form.Bounds;
                Window("resize-start", ",\"edge\":\"left\"");
                Window("resize-move", ",\"dx\":5000,\"dy\":0");
                Assert.Equal(form.MinimumSize.Width, form.Width);
                // Dragging the left edge 5000 px right clamps the width to MinimumSize.Width while
                // the right edge stays put. So the left edge moves by moved.Width minus the
                // minimum width.
                Assert.Equal(moved.Right, form.Right);

                Window("close");
                Assert.True(form.IsDisposed);
            });
        }

        [Fact]
        public void DownloadsLandInTheDownloadFolderWithoutOverwriting()
        {
            File.WriteAllText(Path.Combine(downloads, "report.txt"), "old");
            File.WriteAllText(Path.Combine(downloads, "a.jpg"), "old");
            string body = Path.Combine(folder, "body.txt");
            File.WriteAllText(body, "new");
            Run(() =>
            {
                page.FromPage("download https://files.example/report.txt " + body);
                // report.txt already exists, so the file is expected under the first free name
                // with "-2" added rather than over the old one.
                WaitFor("download " + Path.Combine(downloads, "report-2.txt") + " Completed");
                Assert.Equal("new", File.ReadAllText(Path.Combine(downloads, "report-2.txt")));

                // A reference-photos download is expected to be unpacked into the download folder
                // rather than kept as one file. Existing names get the same "-2" suffix, and entry
                // folders become subfolders.
                page.FromPage("download https://production.example/api/orders/12/reference-photos " + Zip("photos.zip", "a.jpg", "front/b.jpg"));
                WaitFor("{\"type\":\"reference-save\",\"ok\":true,\"path\":\"" + downloads + "\"}");
                Assert.Equal("old", File.ReadAllText(Path.Combine(downloads, "a.jpg")));
                Assert.Equal("a.jpg", File.ReadAllText(Path.Combine(downloads, "a-2.jpg")));
                Assert.Equal("front/b.jpg", File.ReadAllText(Path.Combine(downloads, "front", "b.jpg")));

                page.FromPage("download https://production.example/api/orders/12/reference-photos " + Zip("escape.zip", "../escape.jpg"));
                WaitFor("{\"type\":\"reference-save\",\"ok\":false}");
                // The entry "../escape.jpg" would land in folder, the download folder's parent.
                // The save must fail and write nothing there.
                Assert.False(File.Exists(Path.Combine(folder, "escape.jpg")));
            });
        }

        [Fact]
        public void DownloadLocationRepliesWithTheSavedFolder()
        {
            Run(() =>
            {
                ClosingDialogs(() => page.FromPage("{\"type\":\"download-location\"}"));
                Assert.Contains("{\"type\":\"download-location\",\"path\":\"" + downloads + "\"}", Lines());
            });
        }

        [Fact]
        public void OfflineOrdersAreAnsweredOnlyOnTheAppsOwnPage()
        {
            const string scope = "3:warehouse:false:true:";
            Run(() =>
            {
                string[] requests =
                {
                    OfflineOrderBridgeTests.Message("o-1", scope, "activate"),
                    OfflineOrderBridgeTests.Message("o-2", scope, "put", ",\"rows\":[" + OfflineOrderBridgeTests.Row("summary", 5, 1, "box", "p5") + "]"),
                    OfflineOrderBridgeTests.Message("o-3", scope, "list", ",\"kind\":\"summary\",\"after\":0,\"limit\":10"),
                    OfflineOrderBridgeTests.Message("o-4", scope, "get", ",\"kind\":\"summary\",\"orderId\":5"),
                    OfflineOrderBridgeTests.Message("o-5", scope, "clear")
                };
                foreach (string request in requests)
                {
                    page.FromPage(request);
                    // Splitting on quotes puts the id at index 7. For example,
                    // {"type":"flowline-offline-orders","id":"o-1",... gives "{", type, ":",
                    // flowline-offline-orders, ",", id, ":", o-1. Each reply must carry "ok":true
                    // with that id.
                    string id = "\"ok\":true,\"id\":\"" + request.Split('"')[7] + "\"";
                    Pump(() => Lines().Any(line => line.Contains(id)));
                    Assert.Contains(Lines(), line => line.Contains(id));
                }
                Assert.Contains(Lines(), line => line.Contains("\"id\":\"o-4\"") && line.Contains("\"payload\":\"p5\""));

                // The app's own host but a different page. From here on, bridge messages are
                // expected to get no reply.
                page.FromPage("navigate https://production.example/orders");
                WaitFor("page https://production.example/orders");
                page.FromPage(OfflineOrderBridgeTests.Message("o-6", scope, "activate"));
                // A full second of pumping gives a reply time to appear before its absence is
                // asserted.
                Pump(() => false, 1000);
                Assert.DoesNotContain(Lines(), line => line.Contains("o-6"));
            });
        }
    }
}
