using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using it.dratefen.logger;
using it.dratefen.updater;
using it.dratefen.utility;
using it.dratefen.vpnbox.api;
using vpn_center_api.commands;
using vpn_center_client;
using vpnbox_workspace;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The tray program's parts, as Main joins them, against the VPN Box stand-in.
    /// </summary>
    [Collection("box")]
    public class ClientTests
    {
        private readonly BoxFixture box;

        public ClientTests(BoxFixture box)
        {
            this.box = box;
        }

        [Fact]
        public void LoginWithArgumentsPicksTheDeviceByImei()
        {
            var login = new vpn_center_login.Connect("1.0.0.0", 1, new[] { BoxFixture.P2P, "user1", "user1", "350000000000002" });
            Assert.Equal("2", login.Client);
            Assert.Equal(BoxFixture.P2P, Workspace.Read("LastHost"));
        }

        [Fact]
        public void TrayConnectReachesTheChosenDeviceThatCameOnlineAfterLogin()
        {
            // A box of its own: device 2 is polled online here, the other tests see it offline.
            const string host = "127.0.0.1:18445";
            var owned = BoxFixture.Start("seed_p2p.json", 18445, "");
            string cwd = Environment.CurrentDirectory;
            vpn_center.controls.ClientP2P panel = null;
            try
            {
                Environment.CurrentDirectory = Path.Combine(BoxFixture.Root, "stubs");
                BoxFixture.Login(host, "user1", "user1");
                VPNBox.Init();
                panel = new vpn_center.controls.ClientP2P() { Name = "DEVICES", Client = "2" };
                string started = null;
                ConnectionClient.onData += (s, e) => { if (e.Data != null && e.Data.Contains("[config ")) started = e.Data; };
                // Mono hands a form's completions to the thread that made the first control, which
                // no loop runs here: the workers complete on the pool, the login's reload runs again.
                SynchronizationContext.SetSynchronizationContext(new PoolLoop());
                panel.ClientDevices.Reload();
                // Its autoconnect refuses the offline device; the user closes the message.
                CloseDialog();
                // So does a tray Connect. While its message is open the device comes online; once
                // it is closed the list refreshes by itself.
                panel.Connect();
                Wait(() => HelperDialog.DialogOpened);
                BoxFixture.Login(host, "device", "device");
                VPNBox.Polling("2");
                BoxFixture.Login(host, "user1", "user1");
                CloseDialog();
                Wait(() => panel.Devices().Single(d => d.id == "2").Online(), 150);

                panel.Connect();
                Wait(() => started != null);
                Assert.True(panel.IsConnected());
                Assert.Contains(Path.Combine(Path.GetTempPath(), "svc", "user1"), started);
                panel.Disconnect();
                Wait(() => !ConnectionClient.Running && VPNBox.ClientDevices().Single(d => d.id == "2").logged_user == "");
            }
            finally
            {
                panel?.ClientDevices.DisableTimer();
                Environment.CurrentDirectory = cwd;
                owned.Kill();
                owned.WaitForExit();
            }
        }

        /// <summary>
        /// A box of its own whose version the feed's update does not fit, so that no offer is
        /// asked; user2's password holds a space.
        /// </summary>
        private static System.Diagnostics.Process StartOwnBox(int port)
        {
            string seed = Path.Combine(Path.GetTempPath(), "vpnbox-seed-3.json");
            File.WriteAllText(seed, File.ReadAllText(Path.Combine(BoxFixture.Root, "stubs", "vpnbox", "seed_p2p.json"))
                .Replace("\"mode\": 1,", "\"mode\": 1, \"version\": \"3.0.0.0\",")
                .Replace("\"users\": [", "\"users\": [{\"username\": \"user2\", \"password\": \"two words\", \"permission\": 2, \"group\": 1},"));
            return BoxFixture.Start(seed, port, "");
        }

        [Fact]
        public void ASecondStartHandsItsArgumentsToTheRunningOne()
        {
            const string host = "127.0.0.1:18447";
            var owned = StartOwnBox(18447);
            var program = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono", string.Format("\"{0}\" {1} user1 user1 350000000000001",
                Path.Combine(BoxFixture.Root, "vpn_center_client", "bin", "Debug", "net48", "vpn_center_client.exe"), host))
            {
                WorkingDirectory = Path.Combine(BoxFixture.Root, "stubs"),
                UseShellExecute = false,
            });
            try
            {
                // The autoconnect completes once the window's loop runs: then a second start with
                // user2's arguments, and one with none, which logs in again with the same.
                Wait(() => BoxLog(host, "user1 GET /client/devices/v2/connect/1 -> 0"), 300);
                HandOver(host, "user2", "two words", "350000000000001");
                Wait(() => BoxLog(host, "user2 GET /client/devices/v2/connect/1 -> 0"), 200);
                HandOver();
                Wait(() => BoxLog(host, "user2 GET /client/devices/v2/disconnect/1 -> 0"), 200);
            }
            finally
            {
                program.Kill();
                program.WaitForExit();
                owned.Kill();
                owned.WaitForExit();
            }
        }

        /// <summary>
        /// Whether the box's recent log holds the line.
        /// </summary>
        private static bool BoxLog(string host, string line)
        {
            BoxFixture.Login(host, "supervisor", "admin");
            return VPNBox.Logging().Values.Any(l => l.EndsWith(line));
        }

        /// <summary>
        /// What a second start writes to the running one: "SHOW", then its arguments.
        /// </summary>
        private static void HandOver(params string[] args)
        {
            using (var pipe = new System.IO.Pipes.NamedPipeClientStream(".", "VPN_CLIENT_COMMUNICATOR_PIPE", System.IO.Pipes.PipeDirection.Out))
            {
                pipe.Connect(1000);
                using (var writer = new StreamWriter(pipe))
                {
                    writer.WriteLine("SHOW");
                    writer.WriteLine(string.Join("\0", args));
                }
            }
        }

        [Fact]
        public void TrayMenuRefreshesWhenTheChosenDeviceIsNotInTheList()
        {
            const string host = "127.0.0.1:18446";
            var owned = StartOwnBox(18446);
            string cwd = Environment.CurrentDirectory;
            Main main = null;
            try
            {
                Environment.CurrentDirectory = Path.Combine(BoxFixture.Root, "stubs");
                // The box takes this login; else the login dialog would wait for a user.
                BoxFixture.Login(host, "user1", "user1");
                VPNBox.Init();
                main = new Main(new[] { host, "user1", "user1", "350000000000009" });
                // Its forms put back Mono's own context, as in the tray Connect test: the login's
                // reload runs again, finds no such device, and the user closes that message.
                SynchronizationContext.SetSynchronizationContext(new PoolLoop());
                ((vpn_center.controls.ClientP2P)main.panel).ClientDevices.Reload();
                CloseDialog();
                PoolLoop.Run(() => main.UpdateConnectionData());
                Assert.False(main.panel.IsConnected());

                // Logged in again, as the pipe does, to a device that then leaves the list.
                PoolLoop.Run(() =>
                {
                    main.StopActiveVPNServices(null);
                    main.AutoLogin(new[] { host, "user1", "user1", "350000000000001" });
                });
                var devices = ((vpn_center.controls.ClientP2P)main.panel).ClientDevices;
                SynchronizationContext.SetSynchronizationContext(new PoolLoop());
                devices.Reload();
                Wait(() => main.panel.IsConnected());
                devices.DisableTimer();
                BoxFixture.Login(host, "supervisor", "admin");
                VPNBox.GroupDisassociate("1/1");
                BoxFixture.Login(host, "user1", "user1");
                devices.Reload();
                Wait(() => main.panel.Devices().Count == 1);
                PoolLoop.Run(() => main.UpdateConnectionData());

                // Back in the group, so that it is released at the end.
                BoxFixture.Login(host, "supervisor", "admin");
                VPNBox.GroupAssociate(1, "1");
                BoxFixture.Login(host, "user1", "user1");
            }
            finally
            {
                if (main != null)
                {
                    PoolLoop.Run(() => main.StopActiveVPNServices(null));
                    (main.panel as vpn_center.controls.ClientP2P)?.ClientDevices.DisableTimer();
                    // The tunnels' last events find no tray, as in the other tests.
                    vpn_center_client.ConnectionManager.Main = null;
                    vpn_center_client.ServiceVPNConnectionManager.Main = null;
                    // Mono leaves the disposed form's tray icon to its finalizer, which at exit
                    // would reach for the display that is gone.
                    PoolLoop.Run(() =>
                    {
                        GC.SuppressFinalize(typeof(Main).GetField("notifyIcon", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(main));
                        main.Dispose();
                    });
                }
                Environment.CurrentDirectory = cwd;
                owned.Kill();
                owned.WaitForExit();
            }
        }

        /// <summary>
        /// The UI loop for the workers' completions: each runs on the pool with this context, one
        /// at a time as on the UI thread. Without a tray, what its balloon calls throw is dropped.
        /// </summary>
        private sealed class PoolLoop : SynchronizationContext
        {
            private static readonly object turn = new object();

            /// <summary>
            /// What the test itself does on the form, in the UI thread's turn. A message box left
            /// open by a failed step keeps the turn: after 10 s the test goes on without it.
            /// </summary>
            public static void Run(Action action)
            {
                bool mine = Monitor.TryEnter(turn, 10000);
                try { action(); }
                finally { if (mine) Monitor.Exit(turn); }
            }

            public override void Post(SendOrPostCallback d, object state)
            {
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    SetSynchronizationContext(this);
                    lock (turn)
                    {
                        try { d(state); }
                        catch (NullReferenceException) when (vpn_center_client.ConnectionManager.Main == null) { }
                    }
                });
            }
        }

        private static void Wait(Func<bool> done, int tenths = 100)
        {
            for (int i = 0; i < tenths && !done(); i++)
                Thread.Sleep(100);
            Assert.True(done());
        }

        /// <summary>
        /// Closes the message box that is open on a worker's thread, as its OK button does.
        /// </summary>
        private static void CloseDialog()
        {
            Wait(() => HelperDialog.DialogOpened);
            // The flag is up just before the box's form is made.
            Wait(() =>
            {
                foreach (var form in System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().Where(f => f.Modal && f.IsHandleCreated).ToList())
                    form.Invoke(new Action(form.Close));
                Thread.Sleep(100);
                return !HelperDialog.DialogOpened;
            });
        }

        [Fact]
        public void PointToPointTempConfigIsWrittenAndCleanedOnDisconnect()
        {
            BoxFixture.Login(BoxFixture.P2P, "user1", "user1");
            VPNBox.Init();
            var device = VPNBox.ClientDevices().First();
            var config = VPNBox.Connect(device.id);
            string ovpn = PTP.SaveTempConfig(device, config);
            string conf = File.ReadAllText(ovpn);
            Assert.Contains("remote " + BoxFixture.P2P + " " + device.port, conf);
            Assert.DoesNotContain("{PATH_", conf);
            Assert.Equal("user1\nuser1", File.ReadAllText(Path.ChangeExtension(ovpn, ".auth")));

            // The exported config names its files beside it, the tls-auth key among them.
            string export = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "vpnbox-export")).FullName;
            Assert.Contains("tls-auth " + device.tag + "_ta.crt", File.ReadAllText(PTP.SaveUserConfig(device, config, export)));
            Assert.True(File.Exists(Path.Combine(export, device.tag + "_ta.crt")));

            VPNBox.Disconnect(device.id);
            PTP.CleanTempConfig(it.dratefen.vpnbox.api.ConnectionManager.Username);
            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(ovpn), "user1*"));
        }

        [Fact]
        public void ServiceVpnConfigUsesTheBoxPort()
        {
            BoxFixture.Login(BoxFixture.P2P, "user1", "user1");
            var config = VPNBox.CreateServiceVpn();
            string ovpn = ServiceVPN.SaveTempConfig(config);
            Assert.Contains("remote " + BoxFixture.P2P + " 443", File.ReadAllText(ovpn));
            ServiceVPN.CleanTempConfig();
            Assert.False(File.Exists(ovpn));

            string export = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "vpnbox-export")).FullName;
            Assert.Contains("tls-auth vpnsvc_ta.crt", File.ReadAllText(ServiceVPN.SaveUserConfig(config, export)));
            Assert.True(File.Exists(Path.Combine(export, "vpnsvc_ta.crt")));
        }

        [Fact]
        public void ServiceVpnRestartsOnceWhenAskedAndReportsAFailedStartAsAnError()
        {
            string cwd = Environment.CurrentDirectory;
            var codes = new System.Collections.Concurrent.ConcurrentQueue<int>();
            int connected = 0;
            try
            {
                Environment.CurrentDirectory = Path.Combine(BoxFixture.Root, "stubs");
                SynchronizationContext.SetSynchronizationContext(new PoolLoop());
                ConnectionServiceVPN.Clean();
                ConnectionServiceVPN.onError += (s, e) => codes.Enqueue(e.code);
                ConnectionServiceVPN.onData += (s, e) => { if (e.Data != null && e.Data.EndsWith("Initialization Sequence Completed")) Interlocked.Increment(ref connected); };

                ConnectionServiceVPN.Start(Path.Combine(Path.GetTempPath(), "missing.ovpn"));
                Wait(() => codes.Count > 0);
                Assert.Equal(new[] { 1 }, codes);

                BoxFixture.Login(BoxFixture.P2P, "user1", "user1");
                ConnectionServiceVPN.Start(ServiceVPN.SaveTempConfig(VPNBox.CreateServiceVpn()));
                Wait(() => connected == 1);
                ConnectionServiceVPN.Stop(true);
                Wait(() => connected == 2);

                // Closed, and then stopped while ended: it stays down.
                ConnectionServiceVPN.Close();
                Wait(() => !ConnectionServiceVPN.Running);
                Thread.Sleep(1000);
                ConnectionServiceVPN.Stop(false);
                Thread.Sleep(1000);
                Assert.False(ConnectionServiceVPN.Running);
                Assert.Equal(2, connected);
            }
            finally
            {
                ConnectionServiceVPN.Close();
                ConnectionServiceVPN.Clean();
                ServiceVPN.CleanTempConfig();
                Environment.CurrentDirectory = cwd;
            }
        }

        [Fact]
        public void OpenVpnServiceWithoutAServiceManagerReportsStoppedAndFailsToStart()
        {
            Assert.Equal(ServiceControllerStatus.Stopped, OpenVPNBase.ServiceStatus());
            Assert.ThrowsAny<Exception>(() => OpenVPNBase.StartService());
        }

        [Fact]
        public void AutostartRunsTheCommandsAssignedToTheDevice()
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "vpnbox-commands")).FullName;
            string marker = Path.Combine(folder, "ran");
            File.Delete(marker);
            // An empty commands file opens as no commands.
            File.WriteAllText(Path.Combine(folder, "commands.vboxc"), "");

            var editor = new Manager(folder);
            Assert.Empty(editor.Model.Collection);
            Assert.True(editor.Model.defaultHidden("Description"));
            Assert.False(editor.Model.defaultHidden("Name"));
            editor.Add();
            editor.Add();
            var command = editor.Model.Collection[1];
            command.Exec = "/bin/touch";
            command.Args = marker;
            editor.Assign("1");
            Assert.True(editor.AssignTo("1", new AssignationData { ID = command.ID, Name = command.Name, Autostart = true }));
            Assert.False(editor.AssignTo("1", new AssignationData { ID = command.ID }));
            editor.Export();

            var manager = new Manager(folder);
            manager.Autostart("2");
            manager.Autostart("1");
            for (int i = 0; i < 50 && !File.Exists(marker); i++)
                Thread.Sleep(100);
            Assert.True(File.Exists(marker));
        }

        [Fact]
        public void SavedLogHoldsTheEntriesAndAppends()
        {
            string file = Path.Combine(Path.GetTempPath(), "vpnbox-test.log");
            File.WriteAllText(file, "earlier\n");
            HelperLog.AppendErrorLog("OVPN", "Unreachable.");
            Logger.ToFile(file, LogFilePosition.APPEND);
            string text = File.ReadAllText(file);
            Assert.StartsWith("earlier", text);
            Assert.Contains("[ERROR] [OVPN] Unreachable.", text);
        }

        [Fact]
        public void UpdaterOffersTheFeedsNewerVersionAndDownloadsTheSetup()
        {
            var updater = Workspace.getUpdater(true);
            OnUpdateAvailableHandlerEventArgs offer = null;
            OnUpdateDownloadCompleteHandlerEventArgs downloaded = null;
            updater.OnUpdateAvailable += (s, e) => offer = e;
            updater.OnUpdateDownloaded += (s, e) => downloaded = e;

            updater.Check(false, new Version(1, 0, 0, 0));
            Assert.True(offer.Available);
            Assert.Equal(new Version(9, 0, 0, 0), offer.Version);
            Assert.True(Workspace.IsCompatible("2.3.0.0", offer.Version.ToString()));

            updater.Download();
            Assert.False(downloaded.Error);
            Assert.Equal(File.ReadAllText(box.Setup), File.ReadAllText(downloaded.Exe));

            updater.Check(false, new Version(9, 0, 0, 0));
            Assert.False(offer.Available);
        }

        [Fact]
        public void UpdaterReportsAFeedThatCannotBeReadAsNoUpdate()
        {
            var updater = new Updater("http://127.0.0.1:9/feed.xml", "/vb/version", "/vb/url", "setup.exe");
            OnUpdateAvailableHandlerEventArgs offer = null;
            updater.OnUpdateAvailable += (s, e) => offer = e;
            updater.Check(false, new Version(1, 0));
            Assert.False(offer.Available);
        }

        [Fact]
        public void LanguageSwitchIsKeptAndApplied()
        {
            Workspace.SwitchENG();
            Workspace.SetCulture();
            Assert.True(Workspace.IsEnglish);
            Assert.Equal("en", Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName);
            Workspace.SwitchITA();
            Assert.False(Workspace.IsEnglish);
            Assert.Equal("it-IT", it.dratefen.simpleworkspace.Workspace.Read("Language"));

            // First run, no settings kept: an Italian system stays Italian.
            var culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                BoxFixture.UseWorkspace("vpnbox-tests-first-run");
                Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = new CultureInfo("it-IT");
                Workspace.SetCulture();
                Assert.Equal("it", Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = culture;
                BoxFixture.UseWorkspace("vpnbox-tests");
            }
        }

        [Fact]
        public void CompatibleIpNamesTheLocalNetworkItClashesWith()
        {
            var local = HelperNetwork.NetworkInterfacesIpList().FirstOrDefault();
            Assert.Null(HelperValidator.ISCompatibleIP("203.0.113.5"));
            Assert.Null(HelperValidator.ISCompatibleIP("not an address"));
            if (local != null)
                Assert.Equal(local.IP + "/" + local.Netmask, HelperValidator.ISCompatibleIP(local.IP));
        }
    }
}
