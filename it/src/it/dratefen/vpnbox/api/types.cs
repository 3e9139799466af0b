namespace it.dratefen.vpnbox.api
{
    /// <summary>
    /// What ApiParser.http read: httpstatus 0 with the body in response, or an error code and
    /// text.
    /// </summary>
    public class httpResponse
    {
        public int httpstatus { get; set; }
        public string response { get; set; }
        public string error { get; set; }
    }

    public class IPAddr
    {
        public string IP { get; set; }
        public string Netmask { get; set; }
    }

    public enum ovpn_proto : int
    {
        TCP = 0
    }

    /// <summary>
    /// Device.l2 == 1 is a layer 2 device.
    /// </summary>
    public enum use_l2 : int
    {
        OFF = 0
    }

    /// <summary>
    /// A device whose configuration was edited waits for its next poll to take it.
    /// </summary>
    public enum device_status : int
    {
        ENABLED = VPNBOX.DEVICE_STATUS_CONFIGURATION_UPDATED
    }
}
