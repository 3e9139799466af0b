/*
 * Holds one marker's values. MapTemplate.Compile writes them in the order Name, Latitude,
 * Longitude, Description, DI1 to DIDO2, HasGps, GpsISValid, and the page parses Latitude and
 * Longitude with parseFloat.
 */
using System.ComponentModel;
using System.Runtime.Remoting;

namespace vpnbox_map
{
    public class MapPoint
    {
        //Description, DI1, DI2, DO1, DO2, DIDO1, DIDO2, HasGps, GpsIsValid

        public string Name { get; set; }
        public bool HasGps { get; set; }
        public bool GpsISValid { get; set; }
        public string Latitude { get; set; }
        public string Longitude { get; set; }
        public string Description { get; set; }
        public int DI1 { get; set; }
        public int DI2 { get; set; }
        public int DO1 { get; set; }
        public int DO2 { get; set; }
        public int DIDO1 { get; set; }
        public int DIDO2 { get; set;
        }


    }
}
