/*
 * Writes connection log lines with a fixed [CONN] prefix to the shared logger. Step always logs at
 * INFO, while Detail and Profile log at DEBUG only when ApiParser.Debug is set.
 */
namespace vpn_center_client
{
    internal static class ConnectionTrace
    {
        private const string TAG = "CONN";

        public static void Step(string format, params object[] args)
        {
            it.dratefen.logger.Logger.Add(
                it.dratefen.logger.LogLevel.INFO,
                string.Format("[{0}] {1}", TAG, string.Format(format, args)));
        }

        public static void Detail(string format, params object[] args)
        {
            if (!it.dratefen.vpnbox.api.ApiParser.Debug) return;

            it.dratefen.logger.Logger.Add(
                it.dratefen.logger.LogLevel.DEBUG,
                string.Format("[{0}] {1}", TAG, string.Format(format, args)));
        }

        /// <summary>
        /// Logs a profile's endpoint fields, but for certificates, keys and secrets it logs only
        /// their length or presence, never their contents.
        /// </summary>
        public static void Profile(it.dratefen.vpnbox.ipc.TunnelProfile profile)
        {
            if (!it.dratefen.vpnbox.api.ApiParser.Debug) return;

            if (profile == null)
            {
                Detail("profilo NULL");
                return;
            }

            Detail("profilo slot={0} id={1} host={2}:{3} layer2={4}",
                profile.Slot, profile.Id, profile.Host, profile.Port, profile.Layer2);
            Detail("profilo materiali: conf={0} ca={1} crt={2} key={3} ta={4} auth_user={5} auth_secret={6}",
                Size(profile.Conf), Size(profile.Ca), Size(profile.Crt), Size(profile.Key),
                Size(profile.Ta), string.IsNullOrEmpty(profile.AuthUser) ? "assente" : "presente",
                Size(profile.AuthSecret));
        }

        private static string Size(string value)
        {
            // Example: a 1200-character value gives "1200 char", and a null or empty value gives
            // "assente".
            return string.IsNullOrEmpty(value) ? "assente" : string.Format("{0} char", value.Length);
        }
    }
}
