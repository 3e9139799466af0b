/*
 * Holds the map settings and points that MapTemplate.Compile turns into a page; a new instance has
 * no points, the roadmap type and zoom 7.
 */
using System.Collections.Generic;
using System.ComponentModel.Design.Serialization;

namespace vpnbox_map
{
    public class MapData
    {
        public string Key { get; set; }
        public MapType Type { get; set; }
        public uint Zoom { get; set; }

        public List<MapPoint> Points { get; set; }

        public MapData()
        {
            Points = new List<MapPoint>();
            Type = MapType.roadmap;
            Zoom = 7;

        }

        public static string Maptemplate => MapTemplate.Index;

    }
}
