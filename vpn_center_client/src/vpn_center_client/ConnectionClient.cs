/*
 * Runs openvpn.exe for one configuration on a static BackgroundWorker and turns what the process
 * prints into tray messages and static events. Start wires the worker and launches Run on a pool
 * thread. Run starts the process and sends each output line back through ReportProgress with code
 * 3, then reports the exit with code 1 (disconnection) or 2 (error). Worker_ProgressChanged reads
 * those codes on the worker's synchronization context, scans lines for connection, address,
 * restart and retry, and raises the matching event. Close ends the process through the named event
 * Run created, so it only has an effect after Run has set VPNCLOSEEV and started the process.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO;
using vpn_center_client.Properties;
using System.Windows.Forms;

using it.dratefen.logger;

namespace vpn_center_client
{
    class ConnectionClient : OpenVPNBase
    {
        // extern
        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        // properties
        static Process OpenVPNProcess = null;
        /// <summary>
        /// Read by Run once the process exits: when true, a positive exit code is reported as a
        /// disconnection instead of an error. Start resets it.
        /// </summary>
        public static bool Cancelled { get; set; } = false;
        static BackgroundWorker Worker = new BackgroundWorker();
        /// <summary>
        /// Name of the named event passed to openvpn with --service; Run sets it for each launch
        /// and Close clears it.
        /// </summary>
        static string VPNCLOSEEV = "";
        /// <summary>
        /// Tunnel address parsed from openvpn output; Start resets it so VPNIP shows no address
        /// from an earlier session.
        /// </summary>
        static string ip_addr = "0.0.0.0";

        // events
        public static event EventHandler<DataEventArgs> onData;
        public static event EventHandler onConnect;
        public static event EventHandler onRestart;
        public static event EventHandler onDisconnect;
        public static event EventHandler<ErrorEventArgs> onError;

        /// <summary>
        /// True from RunWorkerAsync until the worker completes, which is after openvpn has exited
        /// and Run has returned.
        /// </summary>
        public static bool Running { get { return Worker.IsBusy; } }
        public static string VPNIP { get { return ip_addr; } }

        // methods
        public static void Start(string ConfigName )
        {
            Cancelled = false;
            ip_addr = "0.0.0.0";
            Worker.WorkerReportsProgress = true;
            Worker.WorkerSupportsCancellation = true;

            // Removing before adding keeps one subscription per handler on the shared static
            // worker however often Start is called; removing a handler that is not attached does
            // nothing.
            Worker.DoWork -= Worker_DoWork;
            Worker.ProgressChanged -= Worker_ProgressChanged;

            Worker.DoWork += Worker_DoWork;
            Worker.ProgressChanged += Worker_ProgressChanged;
            // RunWorkerAsync throws InvalidOperationException while a previous run is still busy,
            // so Running must be false first.
            Worker.RunWorkerAsync(ConfigName);
        }

        static void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            Run((string)e.Argument );
        }

        static void Worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            string uState = (string)e.UserState;

            // Codes: 3 carries one output line, 1 a clean or cancelled exit, 2 a failed exit or a
            // launch exception; any other code is treated as an error.
            switch (e.ProgressPercentage)
            {
                case 3:
                    onData.Invoke(null, new DataEventArgs() { Data = uState });

                    // e.Data is null when the output stream ends, so the line checks are skipped
                    // for that last report.
                    if (uState != null)
                    {
                        // Warming Start Up
                        if (uState.EndsWith("Initialization Sequence Completed"))
                        {
                            ConnectionManager.ShowTray();
                            ConnectionManager.MessageTray("Connected", 5000);
                            onConnect?.Invoke(null, null);
                        }

                        // IP Address
                        if (uState.Contains("Notified TAP-Windows driver to set a DHCP IP/netmask of "))
                        {
                            // The first dotted quad in the line is taken: for "...netmask of A/M",
                            // with A and M both dotted quads, A comes first and is stored, not the
                            // netmask.
                            Regex r = new Regex("\\b\\d{1,3}\\.\\d{1,3}\\.\\d{1,3}\\.\\d{1,3}\\b");
                            ip_addr = r.Matches(uState)[0].Value;
                            ConnectionManager.MessageTray(String.Format("IP {0}", ip_addr), 5000);
                        }
                        
                        // Restart
                        if (uState.Contains("Restart"))
                        {
                            // Any line containing "Restart" counts, wherever the word appears.
                            ConnectionManager.MessageTray("Restart...",5000);
                            onRestart?.Invoke(null, null);
                        }

                        // Retries
                        if (uState.Contains("TCP: connect to [AF_INET]") && uState.Contains("failed, will try again in"))
                        {
                            ConnectionManager.MessageTray("Retry...",5000);
                            // Code 2 marks a connect failure openvpn will retry on its own; code 1
                            // is used for every other error.
                            onError?.Invoke(null, new ErrorEventArgs() { code = 2 }); // retring
                        }
                    }

                    break;

                case 1: // disconnection
                    ConnectionManager.MessageTray("Disconnected", 5000);
                    onDisconnect?.Invoke(null, null);
                    break;

                case 2: // error exit or failed start
                    ConnectionManager.HideTray();
                    onError?.Invoke(null, new ErrorEventArgs() { code = 1 }); // other errors
                    break;

                default:
                    onError?.Invoke(null, new ErrorEventArgs() { code = 1 }); // other errors
                    break;
            }
           
        }

        static void Run(string ConfigName)
        {
            try
            {
                // A new name per launch, from 100 to 9998, so Close signals only the event of the
                // current process.
                VPNCLOSEEV = String.Format("VPNCLOSEEV_{0}", new Random().Next(100, 9999));

                // launch controlled process
                var startInfo = new System.Diagnostics.ProcessStartInfo(Path.Combine(PATH_INSTALL(), "bin\\openvpn.exe"));
                startInfo.WorkingDirectory = PATH_INSTALL();
                // Redirecting stdout and stdin requires UseShellExecute false; stdout is read line
                // by line and stdin lets Close send a key.
                startInfo.UseShellExecute = false;
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.CreateNoWindow = true;

                startInfo.RedirectStandardOutput = true;
                startInfo.RedirectStandardInput = true;

                // Quotes are stripped so the name cannot end the quoted --config argument early,
                // and null becomes an empty name; "--service name 0" makes openvpn exit once that
                // named event is signalled.
                startInfo.Arguments = "--config \"" + (ConfigName ?? "").Replace("\"", "") + "\" --service " + VPNCLOSEEV + " 0";

                // Releases the handle left by the previous run before the field is replaced.
                OpenVPNProcess?.Dispose();
                OpenVPNProcess = System.Diagnostics.Process.Start(startInfo);

                // Attached before BeginOutputReadLine starts the asynchronous reads, so every line
                // reaches the handler.
                OpenVPNProcess.OutputDataReceived += new DataReceivedEventHandler(DataReceivedEventHandler);

                OpenVPNProcess.BeginOutputReadLine();

                // Blocks the worker thread for the whole session while output lines keep arriving
                // on other threads.
                OpenVPNProcess.WaitForExit();

                // Example: exit code 1 with Cancelled false reports 2 (error); exit code 0, or any
                // code with Cancelled true, reports 1 (disconnection).
                if (OpenVPNProcess.ExitCode > 0 && !Cancelled) { Worker.ReportProgress(2, "Error"); }
                else { Worker.ReportProgress(1, "Error"); }
            }
            catch (System.Exception e)
            {
                Logger.Add(LogLevel.EDEBUG, e.Message, e);
                // A launch failure, such as an absent openvpn.exe, is reported the same way as an
                // error exit.
                Worker.ReportProgress(2, "Error");
            }
        }

        /// <summary>
        /// Removes every listener of every event; an event without listeners is skipped.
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
            // Called on a pool thread; ReportProgress hands the line, or null at end of stream, to
            // Worker_ProgressChanged on the worker's synchronization context.
            Worker.ReportProgress(3, e.Data);
        }

        public static void Close()
        {
            if (OpenVPNProcess != null)
            {
                try
                {
                    OpenVPNProcess.StandardInput.Write(ConsoleKey.F4); // to "avoid" confirmation message
                    // OpenExisting throws when VPNCLOSEEV is empty or the event no longer exists,
                    // which jumps to the catch and skips the remaining steps.
                    using (EventWaitHandle vpncloseEvent = EventWaitHandle.OpenExisting(VPNCLOSEEV))
                        vpncloseEvent.Set();
                    OpenVPNProcess.WaitForExit(3000); // Wait 3s to close processt
                    // CancelAsync only sets CancellationPending, which Run never reads; the worker
                    // ends when the process exits.
                    Worker.CancelAsync();
                    VPNCLOSEEV = "";
                    // Kill runs last; if openvpn already exited during the wait it throws and the
                    // catch logs it, with VPNCLOSEEV already cleared.
                    OpenVPNProcess.Kill();
                }
                catch (Exception e)
                {
                    Logger.Add(LogLevel.EDEBUG, e.Message, e);
                }
            }
        }
    }
}
