/*
 * Runs openvpn.exe for one configuration on a static BackgroundWorker, and adds a restart path
 * plus a sweep of leftover openssl and OpenVPN processes around each launch. Start stores the
 * configuration name and launches Run, which starts the process, reports output lines with code 3
 * and reports the exit with code 1 or 2. Worker_ProgressChanged raises events and tray messages
 * only for events that have listeners. When Run returns, Worker_RunWorkerCompleted sets Cancelled
 * and, if Stop asked for a restart, launches Run again with the stored name. Close ends a session
 * for good, while Stop ends it and can restart it.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO;
using vpn_center_client.Properties;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics.Eventing.Reader;

using it.dratefen.logger;

namespace vpn_center_client
{
    class ConnectionServiceVPN : OpenVPNBase
    {
        // extern
        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        // properties
        static Process OpenVPNProcess = null;
        /// <summary>
        /// Read by Run after the process exits; Close, Stop and the completion handler set it, and
        /// Start clears it.
        /// </summary>
        public static bool Cancelled { get; set; } = false;
        public static bool Running { get { return Worker.IsBusy; } }
        static BackgroundWorker Worker = new BackgroundWorker();
        /// <summary>
        /// Recreated by each Run, so Close and Stop signal the event of the current process.
        /// </summary>
        static string SERVICEVPNCLOSEEV = "";
        /// <summary>
        /// Set by Stop and consumed once by the completion handler.
        /// </summary>
        static bool restart = false;
        /// <summary>
        /// Kept so a restart, from the completion handler or from Stop's catch, launches the same
        /// configuration.
        /// </summary>
        static string configName = String.Empty;

        // events
        public static event EventHandler<DataEventArgs> onData;
        public static event EventHandler onConnect;
        public static event EventHandler onRestart;
        public static event EventHandler onDisconnect;
        public static event EventHandler<ErrorEventArgs> onError;

        // methods
        public static void Start(string ConfigName)
        {
            configName = ConfigName;
            Cancelled = false;
            
            Worker.WorkerReportsProgress = true;
            Worker.WorkerSupportsCancellation = true;

            // Removing before adding keeps one subscription of each handler on the shared static
            // worker across repeated Start calls, including the completion handler that drives
            // restarts.
            Worker.DoWork -= Worker_DoWork;
            Worker.ProgressChanged -= Worker_ProgressChanged;
            Worker.RunWorkerCompleted -= Worker_RunWorkerCompleted;

            Worker.DoWork += Worker_DoWork;
            Worker.ProgressChanged += Worker_ProgressChanged;
            Worker.RunWorkerCompleted += Worker_RunWorkerCompleted;
            // Throws while the worker is busy; Stop avoids this by leaving a restart to the
            // completion handler when Running is true.
            Worker.RunWorkerAsync(ConfigName);
        }

        /// <summary>
        /// Runs when Run returns. It forwards a null Data to onData and then restarts the worker
        /// once when Stop(true) asked for it.
        /// </summary>
        static void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            string uState = (string)e.UserState;

            if (onData != null)
            {
                onData.Invoke(null, new DataEventArgs() { Data = uState });
            }

            // Every run that ends, cleanly or not, leaves Cancelled true until Start is called
            // again.
            Cancelled = true;

            if (restart)
            {
                restart = false;
                // The worker is no longer busy by the time this handler runs, so RunWorkerAsync
                // can be called again from here.
                Worker.RunWorkerAsync(configName);
            }
        }

        static void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            Run((string)e.Argument);
        }

        static void Worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            string uState = (string)e.UserState;

            // Same codes as the launch in Run: 3 an output line, 1 a clean or cancelled exit, 2 a
            // failed exit or launch exception.
            switch (e.ProgressPercentage)
            {
                case 3:
                    // All line parsing is skipped when no one listens to onData.
                    if (onData != null)
                    {
                        onData.Invoke(null, new DataEventArgs() { Data = uState });

                        // The last report at end of output carries null; it goes to onData but is
                        // not scanned.
                        if (uState != null)
                        {
                            // Warming Start Up
                            if (uState.EndsWith("Initialization Sequence Completed"))
                            {
                                onConnect?.Invoke(null, null);
                                ConnectionManager.MessageTray(Resources.SERVICE_VPN_CONNECTED, 5000);
                            }

                            // Restart
                            if (uState.Contains("Restart"))
                            {
                                // A line counts as a restart if "Restart" appears anywhere in it.
                                onRestart?.Invoke(null, null);
                                ConnectionManager.MessageTray(Resources.SERVICE_VPN_RESTART, 5000);
                            }

                            // Retries
                            if (uState.Contains("TCP: connect to [AF_INET]") && uState.Contains("failed, will try again in"))
                            {
                                // Code 2 means openvpn will retry the connect itself; code 1 is
                                // every other error.
                                onError?.Invoke(null, new ErrorEventArgs() { code = 2 }); // retryng
                            }
                        }
                    }
                    break;

                case 1: // disconnection
                    // With no listener the tray message is skipped as well.
                    if (onDisconnect != null)
                    {
                        onDisconnect.Invoke(null, null);
                        ConnectionManager.MessageTray(Resources.SERVICE_VPN_DISCONNECT, 5000);
                    }
                    break;

                case 2: // error exit or failed start
                    if (onError != null)
                    {
                        onError.Invoke(null, new ErrorEventArgs() { code = 1 }); // other errors
                    }

                    break;

                default:
                    if (onError != null)
                    {
                        onError.Invoke(null, new ErrorEventArgs() { code = 1 }); // other errors
                    }

                    break;
            }

        }

        static void Run(string ConfigName)
        {
            try
            {
                // A new name from 100 to 9998 for each launch.
                SERVICEVPNCLOSEEV = String.Format("SERVICEVPNCLOSEEV_{0}", new Random().Next(100, 9999));

                // launch controlled process
                var startInfo = new System.Diagnostics.ProcessStartInfo(Path.Combine(PATH_INSTALL(), "bin\\openvpn.exe"));
                startInfo.WorkingDirectory = PATH_INSTALL();
                startInfo.UseShellExecute = false;
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.CreateNoWindow = true;

                startInfo.RedirectStandardOutput = true;
                startInfo.RedirectStandardInput = true;

                // Removing quotes keeps the name inside its quoted argument; "--service name 0"
                // makes openvpn exit once that named event is signalled.
                startInfo.Arguments = "--config \"" + (ConfigName ?? "").Replace("\"", "") + "\" --service " + SERVICEVPNCLOSEEV + " 0";

                // Close openssl connection remaining
                OpenVPNBase.CloseRemainingOpenSSL();

                OpenVPNProcess = System.Diagnostics.Process.Start(startInfo);

                // Attached before BeginOutputReadLine starts the asynchronous reads.
                OpenVPNProcess.OutputDataReceived += new DataReceivedEventHandler(DataReceivedEventHandler);

                OpenVPNProcess.BeginOutputReadLine();

                OpenVPNProcess.WaitForExit();

                // Example: after Close or Stop Cancelled is true, so even exit code 1 reports 1
                // (disconnection); exit code 1 without either reports 2 (error).
                if (OpenVPNProcess.ExitCode > 0 && !Cancelled) { Worker.ReportProgress(2, "Error"); }
                else { Worker.ReportProgress(1, "Error"); }
            }
            catch (System.Exception e)
            {
                Logger.Add(LogLevel.EDEBUG, e.Message, e);
                // A failed launch is reported as an error exit.
                Worker.ReportProgress(2, "Error");
            }
        }

        /// <summary>
        /// Removes every listener from each of the five events; an event with no listeners yields
        /// an empty list and nothing is removed.
        /// </summary>
        public static void Clean()
        {
            foreach (EventHandler<DataEventArgs> d in onData?.GetInvocationList() ?? new Delegate[0]) { onData -= d; }
            foreach (EventHandler d in onConnect?.GetInvocationList() ?? new Delegate[0]) { onConnect -= d; }
            foreach (EventHandler d in onRestart?.GetInvocationList() ?? new Delegate[0]) { onRestart -= d; }
            foreach (EventHandler d in onDisconnect?.GetInvocationList() ?? new Delegate[0]) { onDisconnect -= d; }
            foreach (EventHandler<ErrorEventArgs> d in onError?.GetInvocationList() ?? new Delegate[0]) { onError -= d; }
        }

        private static void DataReceivedEventHandler(object sender, DataReceivedEventArgs e)
        {
            // Runs on a pool thread; ReportProgress passes the line, null at end of stream, to
            // Worker_ProgressChanged.
            Worker.ReportProgress(3, e.Data);
        }

        public static void Close()
        {
            if (OpenVPNProcess != null)
            {
                try
                {
                    // Set before the signal so the exit that follows is reported as a disconnection
                    // and not as an error.
                    Cancelled = true;
                    OpenVPNProcess.StandardInput.Write(ConsoleKey.F4); // to "avoid" confirmation message
                    // Throws when the name is empty or the event is gone, which jumps to the catch
                    // and skips the sweep and the kill.
                    using (EventWaitHandle vpncloseEvent = EventWaitHandle.OpenExisting(SERVICEVPNCLOSEEV))
                        vpncloseEvent.Set();
                    OpenVPNProcess.WaitForExit(3000); // Wait 3s to close processt
                    // Only sets CancellationPending, which Run never reads; the worker finishes
                    // when the process exits.
                    Worker.CancelAsync();
                    SERVICEVPNCLOSEEV = "";
                    // Kills every process with the openssl or OpenVPN image name on the machine
                    // before the final Kill.
                    OpenVPNBase.CloseRemainingOpenSSL();
                    // If openvpn already exited during the wait, Kill throws and the catch logs
                    // it.
                    OpenVPNProcess.Kill();
                }
                catch (Exception e)
                {
                    Logger.Add(LogLevel.EDEBUG, e.Message, e);
                }
            }
        }

        /// <summary>
        /// Signals the process to exit. With restartAfter true, the completion handler starts it
        /// again.
        /// </summary>
        public static void Stop(bool restartAfter = false)
        {
            try
            {
                // OpenExisting throws when the name is empty or the process is gone; the catch
                // then starts a fresh run if a restart was asked.
                // Written as Close does: where named events are not shared between processes
                // (Mono) the process ends on its input. Cancelled is set first, as in Close.
                Cancelled = true;
                // With no process started yet OpenVPNProcess is null, so this throws straight into
                // the catch.
                OpenVPNProcess.StandardInput.Write(ConsoleKey.F4);
                using (EventWaitHandle stop = EventWaitHandle.OpenExisting(SERVICEVPNCLOSEEV))
                    stop.Set();
                OpenVPNProcess.WaitForExit(3000); // Wait 3s to close processt
                Worker.CancelAsync();
                // Assigned after the wait; the completion handler reads it once Run returns, so
                // the restart happens only if that handler has not already run.
                restart = restartAfter;

            } catch(Exception e)
            {
                Logger.Add(LogLevel.EDEBUG, e.Message, e);
                // A run still ending is restarted by the completion handler.
                if (Running) restart = restartAfter;
                else if (restartAfter) Start(configName);
            }
        }
    }
}
