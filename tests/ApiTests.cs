/*
 * Exercises the box API end to end. Each test signs in through BoxFixture.Login and switches
 * accounts mid-test the same way, acting as admin, device or client. The tests share the "box"
 * collection, so xUnit does not run them in parallel, and the sign-in each one sets does not cross
 * into another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using it.dratefen.vpnbox.api;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The box API (VPNBox over ApiParser) against the VPN Box stand-in.
    /// </summary>
    [Collection("box")]
    public class ApiTests
    {
        [Fact]
        public void LoginReadsTheBoxAndTheUsersMode()
        {
            // Init after each login reads the box: the P2P box reports P2P, Configured and Client,
            // and the SL box reports its server address.
            BoxFixture.Login(BoxFixture.P2P, "user1", "user1");
            VPNBox.Init();
            Assert.Equal("VPN Box P2P", VPNBox.Name);
            Assert.True(VPNBox.P2P && VPNBox.Configured && VPNBox.Client);

            BoxFixture.Login(BoxFixture.SL, "user1", "user1");
            VPNBox.Init();
            Assert.True(VPNBox.SL);
            Assert.Equal("127.0.0.1", VPNBox.SL_SERVER);
        }

        [Fact]
        public void LoginErrorsTellWhatFailed()
        {
            BoxFixture.Login(BoxFixture.P2P, "user1", "wrong");
            // Assert.Throws matches the exact type, so each failure must surface as a plain
            // Exception whose message names the cause.
            Assert.Contains("authentication fail", Assert.Throws<Exception>(() => VPNBox.Init()).Message);

            BoxFixture.Login("127.0.0.1:9", "user1", "user1");
            Assert.Contains("Connection failure", Assert.Throws<Exception>(() => VPNBox.Init()).Message);

            // The box's certificate is not issued to this name: the credentials are not sent.
            BoxFixture.Login("localhost:18443", "user1", "user1");
            Assert.Contains("validate the certificate", Assert.Throws<Exception>(() => VPNBox.Init()).Message);
        }

        [Fact]
        public void ClientDevicesAreTheGroupsWithTheirOnlineState()
        {
            BoxFixture.Login(BoxFixture.P2P, "user1", "user1");
            VPNBox.Init();
            var devices = VPNBox.ClientDevices();
            // Compared in order, so the devices must come back in this sequence.
            Assert.Equal(new[] { "PLC-LINE-1", "PLC-LINE-2" }, devices.Select(d => d.tag));
            Assert.True(devices[0].Ready());
            Assert.False(devices[1].Online());
            Assert.Equal("127.0.0.11", devices[0].PingIP);
        }

        [Fact]
        public void ADeviceHeldByOneUserIsReportedInUseToAnother()
        {
            BoxFixture.Login(BoxFixture.SL, "user1", "user1");
            VPNBox.Init();
            // The first holder sees "false"; another account then sees "true" with the holder's
            // name, until the holder disconnects.
            Assert.Equal("false", VPNBox.Connect("SINGLE-LAN")["already_logged"]);
            BoxFixture.Login(BoxFixture.SL, "supervisor", "admin");
            var other = VPNBox.Connect("SINGLE-LAN");
            Assert.Equal("true", other["already_logged"]);
            Assert.Equal("user1", other["logged_user"]);

            BoxFixture.Login(BoxFixture.SL, "user1", "user1");
            VPNBox.Disconnect("SINGLE-LAN");
            BoxFixture.Login(BoxFixture.SL, "supervisor", "admin");
            Assert.Equal("false", VPNBox.Connect("SINGLE-LAN")["already_logged"]);
            // Disconnecting at the end leaves the device free for other tests.
            VPNBox.Disconnect("SINGLE-LAN");
        }

        [Fact]
        public void AdminCallsChangeTheBox()
        {
            BoxFixture.Login(BoxFixture.P2P, "supervisor", "admin");
            VPNBox.Init();
            VPNBox.Status();
            Assert.False(VPNBox.LICENSE_VALID);
            VPNBox.AddLicense("LICENSE-KEY");
            VPNBox.Status();
            // An added licence key still reads as invalid after Status.
            Assert.False(VPNBox.LICENSE_VALID);

            // Taken before any change so Restore at the end can undo them.
            string backup = VPNBox.Backup();
            // No address given: the box keeps its network settings.
            VPNBox.Config("VPN Box P2P", 1, false, "", "", false, "", null, null, null, null, null, null);
            VPNBox.Status();
            Assert.Equal("127.0.0.1", VPNBox.IP);

            // An apostrophe in the group name must survive the round trip to the user list.
            int group = VPNBox.GroupAdd("test's group");
            VPNBox.UsersAdd("test_user", "test_password", group, "192.168.60.0", "255.255.255.0");
            VPNBox.UsersList();
            Assert.Equal("test's group", VPNBox.Users.Single(u => u.username == "test_user").group);

            BoxFixture.Login(BoxFixture.P2P, "device", "device");
            string id = VPNBox.Register("NEW-DEVICE", "359999999999999", "02:00:00:00:09:09", "192.168.70.1", "255.255.255.0");
            // A newly registered device polls "0"; after DeviceUpdateConfiguration it polls the
            // configured status as a string.
            Assert.Equal("0", VPNBox.Polling(id));

            BoxFixture.Login(BoxFixture.P2P, "supervisor", "admin");
            VPNBox.GroupAssociate(group, id);
            Assert.Equal(new[] { id }, VPNBox.GroupDevices(group).Select(d => d.id));
            VPNBox.DeviceUpdateConfiguration(id, "NEW-DEVICE", "192.168.71.1", "255.255.255.0");
            BoxFixture.Login(BoxFixture.P2P, "device", "device");
            Assert.Equal(VPNBOX.DEVICE_STATUS_CONFIGURED.ToString(), VPNBox.Polling(id));

            BoxFixture.Login(BoxFixture.P2P, "test_user", "test_password");
            Assert.Equal("NEW-DEVICE", VPNBox.ClientDevices().Single().tag);

            BoxFixture.Login(BoxFixture.P2P, "supervisor", "admin");
            // An unknown upgrade file throws, while the first one the box offers marks the device
            // as upgrading.
            Assert.Throws<Exception>(() => VPNBox.DeviceUpgrade(id, "missing.bin"));
            VPNBox.DeviceUpgrade(id, VPNBox.DeviceUpgradeAvailable().First());
            Assert.True(VPNBox.Devices().Single(d => d.id == id).Upgrading());

            // Restoring the earlier backup removes the user and device added here, so other tests
            // see the box as it was.
            VPNBox.Restore(backup);
            VPNBox.UsersList();
            Assert.DoesNotContain(VPNBox.Users, u => u.username == "test_user");
            Assert.DoesNotContain(VPNBox.Devices(), d => d.id == id);
        }

        [Fact]
        public void AClientIsRefusedTheAdminCalls()
        {
            BoxFixture.Login(BoxFixture.P2P, "user1", "user1");
            // No Init is needed: the admin call itself fails for a client account.
            Assert.Contains("insufficient permission", Assert.Throws<Exception>(() => VPNBox.UsersList()).Message);
        }
    }
}
