/*
 * Shared helpers for the OpenVPN connection classes: install and temp paths, program launching,
 * registry reads and control of the Windows service. Exec runs a program to completion and returns
 * its exit code, which the start-mode helpers use to judge sc's result. ExecProc wraps one step of
 * a worker-driven sequence, reporting "..." before and " OK" after and turning failure or
 * cancellation into a return code. The service methods use ServiceController with a 30-second wait
 * and let exceptions reach the caller, except ServiceStatus and the stop half of RestartService.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using System.ComponentModel;

using it.dratefen.logger;
using it.dratefen.simpleworkspace;
using System.Reflection;
using System.ServiceProcess;

namespace vpn_center_client
{
    class OpenVPNBase
    {
        // properties
        static string SERVICE_NAME = "OpenVPNService";
        /// <summary>
        /// Same value as SERVICE_NAME; the sc calls use this field and the ServiceController calls
        /// use SERVICE_NAME.
        /// </summary>
        static string SERVICE_NAME_SHORT = "OpenVPNService";
        /// <summary>
        /// Milliseconds: the wait for each status change, and in RestartService the budget shared
        /// by stop and start.
        /// </summary>
        static int SERVICE_CMD_TIMEOUT = 30000;

        static string OPENSSL_IMAGE = "openssl";
        /// <summary>
        /// Used as a second process image name in CloseRemainingOpenSSL.
        /// </summary>
        static string OPENSSL_NAME = "OpenVPN";

        static string OPENVPN_INSTALL_FOLDER = "OpenVPN24";

        /// <summary>
        /// Set only by the first ExecProc overload: emptied when a step starts, then holding the
        /// step's label or the exception message.
        /// </summary>
        public static string LastError { get; set; }

        /// <summary>
        /// Kills every process with either image name on the machine, not only those this app
        /// started, and waits for each one. Errors are ignored, each process on its own.
        /// </summary>
        public static void CloseRemainingOpenSSL()
        {
            try
            {
                foreach (Process p in Process.GetProcessesByName(OPENSSL_IMAGE))
                {
                    try { p.Kill(); p.WaitForExit(); } catch { }
                }

                foreach (Process p in Process.GetProcessesByName(OPENSSL_NAME))
                {
                    try { p.Kill(); p.WaitForExit(); } catch { }
                }
            }
            catch { }
        }

        // methods
        protected static int Exec(string FileName, string Args = "", bool ShowForm = false)
        {
            try
            {
                // launch controlled process
                var startInfo = new System.Diagnostics.ProcessStartInfo(FileName);
                // Every program runs from the svctmp folder under the temp path, which is created
                // on demand.
                startInfo.WorkingDirectory = PATH_APP_TMP();
                // Shell execution lets FileName be a bare name such as "sc" found on the search
                // path; output cannot be redirected.
                startInfo.UseShellExecute = true;

                if (!ShowForm)
                {
                    startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    startInfo.CreateNoWindow = true;
                }

                if (Args.Length > 0) { startInfo.Arguments = Args; }

                using (System.Diagnostics.Process client = System.Diagnostics.Process.Start(startInfo))
                {
                    // Blocks the caller until the program ends, including a shown GUI.
                    client.WaitForExit();


                    return client.ExitCode;
                }
            }
            catch (System.Exception e)
            {
                Logger.Add(LogLevel.EDEBUG, String.Format("ERROR Exec [{0}] [{1}]", FileName, e.Message), e);
            }

            // -1 marks a launch failure; a program that itself exits with -1 gives the same value.
            return -1;
        }

        protected static string GetKey(string Path, string Key)
        {
            try
            {
                // Picks the registry view matching the OS, so on 64-bit Windows a 32-bit process
                // still reads the 64-bit keys.
                RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);

                if (rk != null)
                {
                    if (rk.OpenSubKey(Path) != null)
                    {
                        object v = rk.OpenSubKey(Path).GetValue(Key);
                        if (v != null)
                        {
                            // A value that is not a string yields null here, not "".
                            return (v as string);
                        }
                        else { throw new System.Exception("ERROR READING REGISTRY STRING"); }
                    }
                    else { throw new System.Exception("ERROR READING REGISTRY KEY"); }
                }
                else { throw new System.Exception("ERROR READING MAIN REGISTRY"); }
            }
            catch (System.Exception e)
            {
                Logger.Add(LogLevel.EDEBUG, String.Format("ERROR GetKey  [{0}]:[{1}]", Path, Key), e);
            }

            // Returned for an absent key or value, after the failure is logged.
            return "";
        }

        public static string PATH_INSTALL()
        {
            // The full path: where no Program Files folder is known (Mono) the folder is taken under the
            // current directory.
            return Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), OPENVPN_INSTALL_FOLDER));
        }

        public static string PATH_CONFIG()
        {
            string path = Path.Combine(PATH_INSTALL(), "config");
            
            // Either way the folder exists on return.
            if (!Directory.Exists(path)) { Directory.CreateDirectory(path); }
            
            return path;
        }

        public static string PATH_CONFIG_AUTO()
        {
            string path = Path.Combine(PATH_INSTALL(), "config-auto");

            if (!Directory.Exists(path)) { Directory.CreateDirectory(path); }

            return path;
        }

        public static string PATH_OPENSSL() { return Path.Combine(PATH_INSTALL(), "bin\\openssl.exe"); }

        public static string PATH_APP_TMP() {
            string tmppath = Path.GetTempPath();
            if (!Directory.Exists(Path.Combine(tmppath,"svctmp"))) { Directory.CreateDirectory(Path.Combine(tmppath, "svctmp")); }
            return Path.Combine(tmppath,"svctmp"); 
        }

        public static string PATH_APP()
        {
            return new FileInfo(System.Reflection.Assembly.GetEntryAssembly().Location).DirectoryName;
        }

        /// <summary>
        /// Returns 0 on success, Step when fn returns false or throws (LastError then holds the
        /// message), and -2 when cancelled after success.
        /// </summary>
        protected static int ExecProc(Func<bool> fn, string Proc, string HRProc, int Step, int Perc, BackgroundWorker Worker)
        {
            try
            {
                LastError = "";

                Worker.ReportProgress(Perc, HRProc + "...");

                if (!fn())
                {
                    LastError = HRProc;
                    return Step;
                }

                // Cancellation is checked only after a successful step, so a step that is running
                // is never interrupted.
                Worker.ReportProgress(Perc, HRProc + " OK");

                // cancellation
                if (Worker.CancellationPending) { return -2; }
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                Logger.Add(LogLevel.EDEBUG, ex.Message, ex);
                return Step;
            }
            return 0;
        }

        /// <summary>
        /// This overload neither sets LastError nor catches, so an exception from fn reaches the
        /// caller.
        /// </summary>
        protected static int ExecProc(Func<string, bool> fn, string Name, string Proc, string HRProc, int Step, int Perc, BackgroundWorker Worker)
        {
            Worker.ReportProgress(Perc, HRProc + "...");

            if (!fn(Name)) 
            { 
                return Step; 
            }

            Worker.ReportProgress(Perc, HRProc + " OK");

            // cancellation
            if (Worker.CancellationPending) { return -2; }
            
            return 0;
        }

        public static void OpenGUI()
        {
            // GetKey returns "" when the key is absent, which File.Exists rejects, so nothing is
            // launched.
            string GuiPath = GetKey(@"Software\OpenVPN-GUI", "exe_path");
            if (File.Exists(GuiPath))
            {
                // exe_path names a file; openvpn-gui.exe is taken from the same folder.
                GuiPath = Path.Combine(new FileInfo(GuiPath).DirectoryName, "openvpn-gui.exe");

                // The window is shown and Exec waits, so this call returns only when the GUI
                // exits.
                OpenVPNBase.Exec(GuiPath, "", true);

            }
        }


        public static bool ChangeServiceStartMode()
        {
            Logger.Add(LogLevel.DEBUG, "CHANGING OPENVPN SERVICE START MODE", null);

            // sc needs the space after "start="; exit code 0 is success, anything else, including
            // Exec's -1, gives false.
            if (Exec("sc", String.Format("config {0} start= auto", SERVICE_NAME_SHORT)) == 0) { return true; }

            return false;
        }

        public static bool ChangeServiceStartManual()
        {
            Logger.Add(LogLevel.DEBUG, "CHANGING OPENVPN SERVICE START MODE", null);

            if (Exec("sc", String.Format("config {0} start= manual", SERVICE_NAME_SHORT)) == 0) { return true; }

            return false;
        }

        public static bool StartService()
        {
            Logger.Add(LogLevel.DEBUG, "STARTING OPENVPN SERVICE", null);

            ServiceController service = new ServiceController(SERVICE_NAME);

            TimeSpan timeout = TimeSpan.FromMilliseconds(SERVICE_CMD_TIMEOUT);

            // A service already running or starting counts as success without a new Start.
            if (service.Status == ServiceControllerStatus.StartPending || service.Status == ServiceControllerStatus.Running ) { return true; }

            service.Start();
            // Throws System.ServiceProcess.TimeoutException if Running is not reached within 30 s,
            // so the method either returns true or throws.
            service.WaitForStatus(ServiceControllerStatus.Running, timeout);

            return true;
        }

        public static bool StopService()
        {
            Logger.Add(LogLevel.DEBUG, "STOPPING OPENVPN SERVICE", null);

            ServiceController service = new ServiceController(SERVICE_NAME);

            TimeSpan timeout = TimeSpan.FromMilliseconds(SERVICE_CMD_TIMEOUT);

            // A service already stopped or stopping counts as success without a new Stop.
            if (service.Status == ServiceControllerStatus.Stopped || service.Status == ServiceControllerStatus.StopPending) { return true; }

            service.Stop();
            service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);

            return true;
        }

        public static ServiceControllerStatus ServiceStatus()
        {
            try
            {
                // The controller is disposed after Status is read.
                using (ServiceController service = new ServiceController(SERVICE_NAME))
                    return service.Status;
            }
            catch
            {
                // Any failure, such as a service that is not installed, reads as Stopped.
                return ServiceControllerStatus.Stopped;
            }
        }
   
        public static bool RestartService()
        {
            Logger.Add(LogLevel.DEBUG, "RESTARTING OPENVPN SERVICE", null);

            ServiceController service = new ServiceController(SERVICE_NAME);

            int tickStart = Environment.TickCount;

            TimeSpan timeout = TimeSpan.FromMilliseconds(SERVICE_CMD_TIMEOUT);

            // to be sure sequence is Stopped => Start	
            // Stop first
            Logger.Add(LogLevel.DEBUG, "STOPPING OPENVPN SERVICE", null);
            try
            {
                // Errors here, such as the service being already stopped, are ignored so the start
                // still runs.
                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
            }
            catch { }

            // Example: if stopping took 12000 ms, the start gets 30000 - 12000 = 18000 ms, so both
            // steps share one 30-second budget.
            int tickCurrent = Environment.TickCount;

            // now Start
            // Timeout passing as parameter considering the previous time spent (like make as single process)
            timeout = TimeSpan.FromMilliseconds(SERVICE_CMD_TIMEOUT - (tickCurrent - tickStart));

            Logger.Add(LogLevel.DEBUG, "STARTING OPENVPN SERVICE", null);
            service.Start();
            // Throws on timeout as StartService does; otherwise the method returns true.
            service.WaitForStatus(ServiceControllerStatus.Running, timeout);

            return true;
        }
    }

}
