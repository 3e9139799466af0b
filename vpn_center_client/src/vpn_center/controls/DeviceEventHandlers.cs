/*
 * Delegate signatures for device events that carry DeviceEventArgs.
 */
namespace vpn_center.controls
{
    public delegate void OnConnectEventHandler(object sender, DeviceEventArgs e);
    public delegate void OnRefreshEventHandler(object sender, DeviceEventArgs e);
}
