using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml;
using it.dratefen.logger;

namespace it.dratefen.updater
{
    public delegate void OnUpdateAvailableHandler(object sender, OnUpdateAvailableHandlerEventArgs e);
    public delegate void OnUpdateDownloadCompleteHandler(object sender, OnUpdateDownloadCompleteHandlerEventArgs e);

    public class OnUpdateAvailableHandlerEventArgs : EventArgs
    {
        public bool Available { get; set; }
        public Version Version { get; set; }
    }

    public class OnUpdateDownloadCompleteHandlerEventArgs : EventArgs
    {
        public bool Error { get; set; }
        public string Exe { get; set; }
    }

    /// <summary>
    /// Reads a version feed (an XML document at url) and downloads the setup it points to. Failures
    /// are logged and reported through the events, never thrown.
    /// </summary>
    public class Updater
    {
        private readonly string url;
        private readonly string versionXPath;
        private readonly string urlXPath;
        private readonly string setupFileName;
        private string setupUrl;

        public event OnUpdateAvailableHandler OnUpdateAvailable;
        public event OnUpdateDownloadCompleteHandler OnUpdateDownloaded;

        public Updater(string url, string versionXPath, string urlXPath, string setupFileName)
        {
            this.url = url;
            this.versionXPath = versionXPath;
            this.urlXPath = urlXPath;
            this.setupFileName = setupFileName;
        }

        /// <summary>
        /// Available is true when the feed's version is newer than current. With background the
        /// feed is read on a pool thread and the event raised there.
        /// </summary>
        public void Check(bool background, Version current)
        {
            if (background)
                ThreadPool.QueueUserWorkItem(state => Check(false, current));
            else
                OnUpdateAvailable?.Invoke(this, Read(current));
        }

        private OnUpdateAvailableHandlerEventArgs Read(Version current)
        {
            try
            {
                var feed = new XmlDocument();
                using (var client = new WebClient())
                    feed.LoadXml(client.DownloadString(url));
                var version = new Version(feed.SelectSingleNode(versionXPath).InnerText.Trim());
                setupUrl = feed.SelectSingleNode(urlXPath).InnerText.Trim();
                return new OnUpdateAvailableHandlerEventArgs { Available = version > current, Version = version };
            }
            catch (Exception ex)
            {
                Logger.Add(LogLevel.ERROR, string.Format("UPDATE CHECK FAILED [{0}]", ex.Message), ex);
                return new OnUpdateAvailableHandlerEventArgs { Available = false };
            }
        }

        /// <summary>
        /// Saves the setup from the last checked feed into the temp folder under setupFileName.
        /// </summary>
        public void Download()
        {
            var e = new OnUpdateDownloadCompleteHandlerEventArgs { Exe = Path.Combine(Path.GetTempPath(), setupFileName) };
            try
            {
                using (var client = new WebClient())
                    client.DownloadFile(setupUrl, e.Exe);
            }
            catch (Exception ex)
            {
                Logger.Add(LogLevel.ERROR, string.Format("UPDATE DOWNLOAD FAILED [{0}]", ex.Message), ex);
                e.Error = true;
            }
            OnUpdateDownloaded?.Invoke(this, e);
        }
    }
}
