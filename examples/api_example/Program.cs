/*
 * Runs the box API from one process, step by step. It signs in as the admin to read and change the
 * box, and adds a group and a user. It switches to the device account to register a device, then
 * back to the admin to manage it. It then cleans up and restores the backup taken at the start.
 * ConnectionManager holds the host and credentials as static state, so each VPNBox call runs as
 * whichever account Login set last. The order of the Login calls therefore decides the role of
 * every call, and each result is printed to the console.
 */
using System;
using System.Linq;
using System.Threading;
using it.dratefen.simpleworkspace;
using it.dratefen.vpnbox.api;

/// <summary>
/// The VPN Box API library in use: admin and device calls against a box, results printed.
///   api_example.exe [host [admin [password [device user] [device password]]]]
/// </summary>
static class Program
{
    /// <summary>
    /// Only stores the host and credentials; no request is made here, so a wrong host or password
    /// shows up only when a later VPNBox call runs.
    /// </summary>
    static void Login(string host, string username, string password)
    {
        ConnectionManager.Host = host;
        ConnectionManager.Username = username;
        ConnectionManager.Password = password;
    }

    static void Main(string[] args)
    {
        string host = args.Length > 0 ? args[0] : "127.0.0.1:8443";
        string admin = args.Length > 1 ? args[1] : "supervisor", adminPassword = args.Length > 2 ? args[2] : "admin";
        string device = args.Length > 3 ? args[3] : "device", devicePassword = args.Length > 4 ? args[4] : "device";

        Login(host, admin, adminPassword);
        VPNBox.Init();
        // The VPNBox properties printed next are the ones Status filled, so Status is called again
        // after each change before they are read.
        VPNBox.Status();
        Console.WriteLine("Box: {0} {1} version {2}, {3}, IP {4}/{5}, load {6}", VPNBox.Name, VPNBox.Model, VPNBox.Version, VPNBox.P2P ? "Point To Point" : "Single Lan", VPNBox.IP, VPNBox.NetMask, VPNBox.Load);
        Console.WriteLine("Licence: valid {0}, name {1}", VPNBox.LICENSE_VALID, VPNBox.LICENSE_NAME);
        // Kept until the end, where Restore puts the box back to this state after the renames,
        // users, groups and devices made below.
        string backup = VPNBox.Backup();
        Console.WriteLine("Backup: {0} bytes", backup.Length);
        // The second argument follows the current mode, 1 for P2P and 2 otherwise; the name gets "
        // (example)" appended, which the next Status makes visible.
        VPNBox.Config(VPNBox.Name + " (example)", VPNBox.P2P ? 1 : 2, true, "", "", false, "127.0.0.1", "127.0.0.1", "127.0.0.1", "255.0.0.0", "KEY", "7", "satellite");
        VPNBox.Status();
        Console.WriteLine("Config: name now {0}, map key {1} type {2}", VPNBox.Name, VPNBox.GMAP_KEY, VPNBox.GMAP_TYPE);

        // The returned group id is reused for the rename, the user, the device association and the
        // final delete.
        int group = VPNBox.GroupAdd("example_group");
        VPNBox.GroupUpdate(group, "example_group_renamed");
        VPNBox.UsersAdd("example_user", "example_password", group, "192.168.90.0", "255.255.255.0");
        VPNBox.UpdateUser("example_user", "example_password2", group, "192.168.91.0", "255.255.255.0");
        // The loops below read VPNBox.Users and VPNBox.Groups, so these two calls come first to
        // fill them.
        VPNBox.UsersList();
        VPNBox.GroupList();
        foreach (var user in VPNBox.Users)
            Console.WriteLine("User: {0} group '{1}' permission {2} {3}/{4}", user.username, user.group, user.permission, user.ip, user.netmask);
        foreach (var g in VPNBox.Groups)
            Console.WriteLine("Group: {0} {1}, devices [{2}]", g.id, g.name, string.Join(", ", VPNBox.GroupDevices(g.id).Select(d => d.tag)));

        Login(host, device, devicePassword);
        // Runs under the device account; the returned id names the device in every later call.
        string id = VPNBox.Register("EXAMPLE-DEVICE", "351111111111111", "02:00:00:00:11:11", "192.168.92.1", "255.255.255.0");
        Console.WriteLine("Device registered: id {0}, poll status {1}", id, VPNBox.Polling(id));

        // Admin again for the association and the configuration edit, then the device account so
        // the next Polling sees that edit.
        Login(host, admin, adminPassword);
        VPNBox.GroupAssociate(group, id);
        Console.WriteLine("Group {0} devices: [{1}], free: [{2}]", group, string.Join(", ", VPNBox.GroupDevices(group).Select(d => d.tag)), string.Join(", ", VPNBox.GroupFreeDevices(group).Select(d => d.tag)));
        VPNBox.DeviceUpdateConfiguration(id, "EXAMPLE-DEVICE", "192.168.93.1", "255.255.255.0");
        Login(host, device, devicePassword);
        Console.WriteLine("Device polled after its update: status {0}", VPNBox.Polling(id));

        Login(host, admin, adminPassword);
        VPNBox.DeviceStatusUpdate(id, VPNBOX.DEVICE_STATUS_CONFIGURED);
        VPNBox.DeviceUptimeReset(id);
        VPNBox.DeviceCommand(id, "reboot", "1");
        Login(host, device, devicePassword);
        var poll = VPNBox.SLConfigPoll(id);
        Console.WriteLine("Device poll: {0}", string.Join(", ", poll.Select(kv => kv.Key + "=" + kv.Value)));

        // Signs in as the user made above, with the password UpdateUser set, so ClientDevices
        // lists the devices of that user's group.
        Login(host, "example_user", "example_password2");
        Console.WriteLine("Client devices of example_user: [{0}]", string.Join(", ", VPNBox.ClientDevices().Select(d => d.tag + " " + d.Status())));

        Login(host, admin, adminPassword);
        var upgrades = VPNBox.DeviceUpgradeAvailable();
        Console.WriteLine("Upgrades available: [{0}], devices can be upgraded: {1}", string.Join(", ", upgrades), VPNBox.CanUpgradeDevices());
        // The upgrade is tried only when the box offers at least one entry, and the first one is
        // used.
        if (upgrades.Count > 0)
        {
            VPNBox.DeviceUpgrade(id, upgrades[0]);
            Console.WriteLine("Device status after upgrade: {0}", VPNBox.Devices().Single(d => d.id == id).Status());
        }
        VPNBox.GetDeviceBy("351111111111111");
        // Takes one string "group/id": group 5 and id "12" give "5/12".
        VPNBox.GroupDisassociate(group + "/" + id);
        VPNBox.DeviceDelete(id);
        Console.WriteLine("Devices: [{0}]", string.Join(", ", VPNBox.Devices().Select(d => d.tag)));

        // Prints only the last three log lines: Skip drops Count − 3 of them, and Math.Max keeps
        // the skip at 0 when there are fewer than three.
        foreach (var line in VPNBox.Logging().Values.Skip(Math.Max(0, VPNBox.Logging().Count - 3)))
            Console.WriteLine("Log: {0}", line);

        VPNBox.AddLicense("EXAMPLE LICENCE");
        VPNBox.AddBlackList_test();
        VPNBox.Status();
        Console.WriteLine("Licence after adding one: valid {0}, name {1}", VPNBox.LICENSE_VALID, VPNBox.LICENSE_NAME);
        Console.WriteLine("Blacklist: [{0}]", string.Join(", ", VPNBox.Blacklist_test().Select(a => a.IP + "/" + a.Netmask)));

        // The user goes before its group. Restore then loads the backup, and Status reads back the
        // name it restores.
        VPNBox.UsersDelete("example_user");
        VPNBox.GroupDelete(group);
        VPNBox.Restore(backup);
        VPNBox.Status();
        Console.WriteLine("Restored: name {0}", VPNBox.Name);

        // Creates the vpnbox-api-example folder under ApplicationData and points the settings file
        // at Workspace.xml inside it.
        Workspace.Configure(WorkspaceDirectory.ApplicationData, "vpnbox-api-example", "SENECAVPNBOX", 100, "Workspace.xml");
        // Each language switch is followed by SetCulture before IsEnglish and the thread's UI
        // culture are read.
        vpnbox_workspace.Workspace.SwitchITA();
        vpnbox_workspace.Workspace.SetCulture();
        Console.WriteLine("Language ITA: English {0}", vpnbox_workspace.Workspace.IsEnglish);
        vpnbox_workspace.Workspace.SwitchENG();
        vpnbox_workspace.Workspace.SetCulture();
        Console.WriteLine("Language ENG: English {0}, culture {1}", vpnbox_workspace.Workspace.IsEnglish, Thread.CurrentThread.CurrentUICulture.Name);
    }
}
