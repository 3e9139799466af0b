// Stand-in for CefSharp and CefSharp.WinForms, which need Chromium and do not run under Mono.
// It renders nothing: the browser control shows the address it was pointed at and, for a
// file:// address, the text of that file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace CefSharp
{
    public static class CefRuntime
    {
        public static void SubscribeAnyCpuAssemblyResolver(string basePath) { }
    }

    public class CefSettings
    {
        public string CachePath { get; set; }
        public List<string> CefCommandLineArgs { get; } = new List<string>();
    }

    public static class Cef
    {
        public static bool IsInitialized { get; private set; }

        /// <summary>
        /// As CefSharp's: the runtime starts once per process, and a second call throws.
        /// </summary>
        public static bool Initialize(CefSettings settings)
        {
            if (IsInitialized)
                throw new InvalidOperationException("Cef.Initialize can only be called once per process.");
            return IsInitialized = true;
        }
    }
}

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : TextBox
    {
        public string Address { get; private set; }

        public ChromiumWebBrowser(string address)
        {
            Multiline = true;
            ReadOnly = true;
            ScrollBars = ScrollBars.Both;
            WordWrap = false;
            Dock = DockStyle.Fill;
            LoadUrl(address);
        }

        public void LoadUrl(string url)
        {
            Address = url;
            string text = url;
            if (url.StartsWith("file://") && File.Exists(url.Substring(7)))
                text += Environment.NewLine + File.ReadAllText(url.Substring(7)).Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
            Text = text;
        }
    }
}
