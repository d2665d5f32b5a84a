// Stand-in for the WebView2 browser control (Microsoft.Web.WebView2.WinForms), for machines
// without the Edge WebView2 runtime: it renders no page and runs no script. The page's side is
// read from standard input, one line each, and handed to CoreWebView2.FromPage on the UI thread.
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor
        {
            get { return BackColor; }
            set { BackColor = value; }
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Uri Source { get; internal set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2(this);
                new Thread(ReadPage) { IsBackground = true }.Start();
            }
            return Task.CompletedTask;
        }

        private void ReadPage()
        {
            try
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    string pageLine = line;
                    BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            CoreWebView2.FromPage(pageLine);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("error " + ex.Message);
                        }
                    }));
                }
            }
            catch (InvalidOperationException)
            {
                // The window is gone, so nothing is left to hand the page's lines to.
            }
        }
    }
}
