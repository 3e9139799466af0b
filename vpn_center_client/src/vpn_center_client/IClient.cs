/*
 * Contracts for a VPN client: connection control, devices and commands, VPN address data, service
 * install and web admin. Both clients shown implement IClient, IVpnData and IWebInterface; only
 * the single-LAN client implements IVpnAsAService.
 */
using System.Collections.Generic;
using vpn_center_api.commands;

namespace vpn_center_client
{
    public interface IClient
    {
        string Client { get; set; }
        bool IsConnected();
        void Connect();
        void Disconnect();
        void SaveLog(string fileName);
        List<it.dratefen.vpnbox.api.Device> Devices();
        void UpdateCommands();
        Manager Manager();
    }

    public interface IVpnData
    {
        string VPNData { get; }
        string ConnectedPingIp { get; }
    }

    public interface IVpnAsAService
    {
        bool InstallVpnAsAService();
        bool UninstallVpnAsAService();
    }

    public interface IWebInterface
    {
        void OpenWebAdmin();
    }
}
