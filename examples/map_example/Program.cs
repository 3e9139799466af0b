using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using vpnbox_map;

/// <summary>
/// The map control in a window: a few device pins, a key and a map type. The page goes to
/// _map_cache.html in the work folder.
///   map_example.exe [work folder]
/// </summary>
static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        string workdir = Directory.CreateDirectory(args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "vpnbox_map")).FullName;

        var map = new Map(workdir) { Dock = DockStyle.Fill };
        var data = new MapData { Key = "EXAMPLE-KEY", Type = MapType.satellite };
        data.Points.Add(new MapPoint { Name = "PLC \"Line 1\"", Latitude = "45.4642", Longitude = "9.1900", Description = "Milan plant", DI1 = 1, DO1 = 0, HasGps = true, GpsISValid = true });
        data.Points.Add(new MapPoint { Name = "Pump's station\n<script>alert(1)</script>", Latitude = "41.9028", Longitude = "12.4964", Description = "Rome & Lazio", DI2 = 1, DO2 = 1 });
        data.Points.Add(new MapPoint { Name = "Gateway", Latitude = "52.37", Longitude = "4.89", Description = null });
        map.Reload(data);

        Console.WriteLine(Path.Combine(workdir, "_map_cache.html"));
        var form = new Form { Text = "VPN Box map", ClientSize = new Size(900, 600) };
        form.Controls.Add(map);
        Application.Run(form);
    }
}
