/*
 * Forwards the base manager's waiter calls and Reload to the form in the static Main field, which
 * must be assigned before any of them runs.
 */
using it.dratefen.logger;
using it.dratefen.utility;
using it.dratefen.vpnbox.api;
using System.Net.NetworkInformation;
using System.Windows.Forms;

namespace vpn_center_client
{
	class ServiceVPNConnectionManager : it.dratefen.vpnbox.api.ServiceVPNConnectionManager
	{
		public static Main Main;

		public static void Reload()
		{
			Main.Restart();
		}

		public override void ShowWaiter(string label = null)
		{
			Main.ShowStatus(label);
		}

		public override void HideWaiter()
		{
			Main.HideStatus();
		}
	}
}
