/*
 * Map type names; Compile upper-cases the chosen name for google.maps.MapTypeId.
 */
namespace vpnbox_map
{
    public enum MapType
    {
        roadmap,
        satellite,
        hybrid,
        terrain
    }
}
