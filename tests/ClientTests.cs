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
                // Its autoconnect refuses the offline device (the dialog stays open on its thread).
                Wait(() => HelperDialog.DialogOpened);

                panel.ClientDevices.DisableTimer();
                BoxFixture.Login(host, "device", "device");
                VPNBox.Polling("2");
                BoxFixture.Login(host, "user1", "user1");
                panel.ClientDevices.Reload();
                Wait(() => panel.Devices().Single(d => d.id == "2").Online());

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
        /// The UI loop for the workers' completions: each runs on the pool with this context. No
        /// tray is made here, so what its balloon calls throw is dropped.
        /// </summary>
        private sealed class PoolLoop : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state)
            {
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    SetSynchronizationContext(this);
                    try { d(state); }
                    catch (NullReferenceException) when (vpn_center_client.ConnectionManager.Main == null) { }
                });
            }
        }

        private static void Wait(Func<bool> done)
        {
            for (int i = 0; i < 100 && !done(); i++)
                Thread.Sleep(100);
            Assert.True(done());
        }

        [Fact]
        public void PointToPointTempConfigIsWrittenAndCleanedOnDisconnect()
        {
            BoxFixture.Login(BoxFixture.P2P, "user1", "user1");
            VPNBox.Init();
            var device = VPNBox.ClientDevices().First();
            string ovpn = PTP.SaveTempConfig(device, VPNBox.Connect(device.id));
            string conf = File.ReadAllText(ovpn);
            Assert.Contains("remote " + BoxFixture.P2P + " " + device.port, conf);
            Assert.DoesNotContain("{PATH_", conf);
            Assert.Equal("user1\nuser1", File.ReadAllText(Path.ChangeExtension(ovpn, ".auth")));

            VPNBox.Disconnect(device.id);
            PTP.CleanTempConfig(it.dratefen.vpnbox.api.ConnectionManager.Username);
            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(ovpn), "user1*"));
        }

        [Fact]
        public void ServiceVpnConfigUsesTheBoxPort()
        {
            BoxFixture.Login(BoxFixture.P2P, "user1", "user1");
            string ovpn = ServiceVPN.SaveTempConfig(VPNBox.CreateServiceVpn());
            Assert.Contains("remote " + BoxFixture.P2P + " 443", File.ReadAllText(ovpn));
            ServiceVPN.CleanTempConfig();
            Assert.False(File.Exists(ovpn));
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
