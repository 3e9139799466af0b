/*
 * Reduces tunnel messages to a state enum and a small integer code: 1 for a CONNECTED state, 2 for
 * ERROR, and 3 for anything else, including events other than STATE.
 */
using System;
using it.dratefen.vpnbox.ipc;

namespace vpn_center_client
{
    internal static class TunnelEvents
    {
        public static int ProgressOf(IpcMessage message)
        {
            if (message.Command != "STATE") return 3;

            switch (StateOf(message))
            {
                case TunnelState.CONNECTED: return 1;
                case TunnelState.ERROR:     return 2;
                default:                    return 3;
            }
        }

        public static TunnelState StateOf(IpcMessage message)
        {
            TunnelState state;
            // Parsing ignores case, and a null or unrecognised state falls back to DISCONNECTED.
            if (message.State != null && Enum.TryParse(message.State, true, out state)) return state;
            return TunnelState.DISCONNECTED;
        }
    }
}
