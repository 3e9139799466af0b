using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Runtime.Remoting;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;


namespace vpnbox_map
{
    public class Map : UserControl
    {
        private MapData data;
        private string workdir;
        private readonly ChromiumWebBrowser browser;
        private IContainer components;

        /// <summary>
        /// Order matters: CEF must be initialized before the ChromiumWebBrowser is created. Init
        /// runs from here and combines workdir into a file path; without a workdir (the designer's
        /// call) the temp folder is used.
        /// </summary>
        public Map(string workdir = null)
        {
            InitializeComponent();
            InitCefBrowser();

            browser = new ChromiumWebBrowser("https://blank.page/");
            Controls.Add(browser);

            this.workdir = workdir ?? Path.GetTempPath();
            Init();
        }
        private const string AGENT = "User-Agent: DRATEFEN VPN BOX CLIENT COMMUNICATOR";

        /// <summary>
        /// Sets the CEF cache under the local application data folder, adds media-stream switches,
        /// and starts the CEF runtime for this process, once: a later control uses it as it is.
        /// </summary>
        void InitCefBrowser()
        {
            if (Cef.IsInitialized)
                return;
            CefRuntime.SubscribeAnyCpuAssemblyResolver(null);

            CefSettings settings = new CefSettings();
            settings.CachePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"CefSharp\Cache");
            settings.CefCommandLineArgs.Add("enable-media-stream");//启用MediaStream功能
            settings.CefCommandLineArgs.Add("use-fake-ui-for-media-stream");//设置mediastream不出现可用设备对话框（用于调试）
            settings.CefCommandLineArgs.Add("enable-usermedia-screen-capturing");//启用流式API的屏幕捕获功能
            Cef.Initialize(settings);
        }


        public void Init()
        {
            Reload(new MapData());
        }

        /// <summary>
        /// Swaps in the new data, rebuilds the page and loads it from disk. Every call overwrites
        /// the same _map_cache.html in workdir, so only the latest map is kept. A null or empty
        /// template falls back to the built-in page.
        /// </summary>
        public void Reload(MapData data, string template = null)
        {
            this.data = data;
            var compiled = new MapTemplate(data.Key, MapData.Maptemplate).Compile(data, template);
            var cache = Path.Combine(workdir, "_map_cache.html");
            // The file must be fully written before the browser is pointed at it, or the browser
            // could load stale or partial HTML.
            File.WriteAllText(cache, compiled);
            browser.LoadUrl("file://" + cache);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Name = "Map";
            this.Size = new Size(859, 581);
            this.ResumeLayout(false);
        }
    }
}
