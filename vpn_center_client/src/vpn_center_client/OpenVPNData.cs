/*
 * Event argument types for the connections: one openvpn output line, or an error code.
 */
using System;


///////////////////
// openvpn event
///////////////////

namespace vpn_center_client
{
    public class DataEventArgs : EventArgs
    {
        public string Data { get; set; }
    }

    public class ErrorEventArgs : EventArgs
    {
        public int code { get; set; }
    }
}
