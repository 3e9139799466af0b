/*
 * Writes the service VPN profile to disk and deletes it again. It uses the fixed id "vpnsvc" in
 * every file name and svcVpnPort for both port placeholders. The Save methods choose SaveConfigTa
 * when the config holds a "ta" entry and SaveConfig otherwise. Both decode the base64 entries,
 * fill the "conf" template with ConnectionManager.Host and the key-file paths, write the files and
 * return the .ovpn path. AdminServiceVPN writes through SaveTempConfig before each start, and
 * CleanTempConfig deletes that same set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using it.dratefen.vpnbox.api;
using it.dratefen.utility;
using it.dratefen.logger;

namespace vpn_center_client
{
    class ServiceVPN : OpenVPNBase
    {
        /// <summary>
        /// Used for both {PORT} and {SERVER_PORT}, so every service profile gets this port whatever
        /// the config holds.
        /// </summary>
        static String svcVpnPort = "443";

        private static String TempPath()
        {
            // Folder "vpnsvc" under the system temp path, created on first use. The files inside
            // carry the same base name, giving for example <temp>\vpnsvc\vpnsvc.ovpn.
            String paths = Path.Combine(Path.GetTempPath(), "vpnsvc");
            if (!Directory.Exists(paths))
            {
                Directory.CreateDirectory(paths);
            }
            return paths;
        }

        /// <summary>
        /// OpenVPN configuration
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        public static String SaveUserConfig(Dictionary<String, String> config, String path)
        {
            // The empty first path makes the profile name its key files without a folder, while
            // the files are written to the folder given as path.
            if (config.ContainsKey("ta"))
            {
                return SaveConfigTa(config, "", path);
            }
            return SaveConfig(config, "", path);
        }

        public static String SaveTempConfig(Dictionary<String, String> config)
        {
            if (config.ContainsKey("ta"))
            {
                // Both arguments are the same folder, so the profile holds full paths to the files
                // written beside it.
                return SaveConfigTa(config, TempPath(), TempPath());
            }
            else
            {
                return SaveConfig(config, TempPath(), TempPath());
            }
        }

        private static String SaveConfigTa(Dictionary<String, String> config, String path, String filepath)
        {
            // A missing "ta", "ca", "crt", "key" or "conf" entry throws KeyNotFoundException
            // before anything is written.
            String ta = VPNBox.unBase64(config["ta"]);
            String ca = VPNBox.unBase64(config["ca"]);
            String crt = VPNBox.unBase64(config["crt"]);
            String key = VPNBox.unBase64(config["key"]);
            String ovpn = VPNBox.unBase64(config["conf"]);

            String filetaname = string.Format("{0}_ta.crt", "vpnsvc");
            String fileca = string.Format("{0}_ca.crt", "vpnsvc");
            String filecrt = string.Format("{0}.crt", "vpnsvc");
            String filekey = string.Format("{0}.key", "vpnsvc");
            String fileauth = string.Format("{0}.auth", "vpnsvc");
            // The name is fixed, so each save into the same folder overwrites the previous profile
            // and key files.
            String fileovpn = Path.Combine(filepath, string.Format("{0}.ovpn", "vpnsvc"));


            ovpn = ovpn.Replace("{PORT}", svcVpnPort);
            ovpn = ovpn.Replace("{SERVER}", ConnectionManager.Host);
            ovpn = ovpn.Replace("{SERVER_PORT}", svcVpnPort);            
            // Backslashes are doubled in each path, so C:\tmp\vpnsvc\vpnsvc_ta.crt goes into the
            // profile as C:\\tmp\\vpnsvc\\vpnsvc_ta.crt.
            ovpn = ovpn.Replace("{PATH_TA}", Path.Combine(path, filetaname).Replace("\\", "\\\\"));
            ovpn = ovpn.Replace("{PATH_CA}", Path.Combine(path, fileca).Replace("\\", "\\\\"));
            ovpn = ovpn.Replace("{PATH_CERT}", Path.Combine(path, filecrt).Replace("\\", "\\\\"));
            ovpn = ovpn.Replace("{PATH_KEY}", Path.Combine(path, filekey).Replace("\\", "\\\\"));
            ovpn = ovpn.Replace("{PATH_AUTHFILE}", Path.Combine(path, fileauth).Replace("\\", "\\\\"));
                        
            File.WriteAllText(Path.Combine(filepath, filetaname), ta);
            File.WriteAllText(Path.Combine(filepath, fileca), ca);
            File.WriteAllText(Path.Combine(filepath, filecrt), crt);
            File.WriteAllText(Path.Combine(filepath, filekey), key);
            // A two-line file: ConnectionManager.Username, a newline, then
            // ConnectionManager.Password.
            File.WriteAllText(Path.Combine(filepath, fileauth), string.Format("{0}\n{1}", ConnectionManager.Username, ConnectionManager.Password));
            File.WriteAllText(fileovpn, ovpn);

            return fileovpn;
        }

        /// <summary>
        /// Same steps as SaveConfigTa without the "ta" entry: no vpnsvc_ta.crt is written and
        /// {PATH_TA} is not replaced.
        /// </summary>
        private static String SaveConfig(Dictionary<String, String> config, String path, String filepath)
        {
            String ca = VPNBox.unBase64(config["ca"]);
            String crt = VPNBox.unBase64(config["crt"]);
            String key = VPNBox.unBase64(config["key"]);
            String ovpn = VPNBox.unBase64(config["conf"]);

            String fileca = string.Format("{0}_ca.crt", "vpnsvc");
            String filecrt = string.Format("{0}.crt", "vpnsvc");
            String filekey = string.Format("{0}.key", "vpnsvc");
            String fileauth = string.Format("{0}.auth", "vpnsvc");
            String fileovpn = Path.Combine(filepath, string.Format("{0}.ovpn", "vpnsvc"));


            ovpn = ovpn.Replace("{PORT}", svcVpnPort);
            ovpn = ovpn.Replace("{SERVER}", ConnectionManager.Host);
            ovpn = ovpn.Replace("{SERVER_PORT}", svcVpnPort);
            ovpn = ovpn.Replace("{PATH_CA}", Path.Combine(path, fileca).Replace("\\", "\\\\"));
            ovpn = ovpn.Replace("{PATH_CERT}", Path.Combine(path, filecrt).Replace("\\", "\\\\"));
            ovpn = ovpn.Replace("{PATH_KEY}", Path.Combine(path, filekey).Replace("\\", "\\\\"));
            ovpn = ovpn.Replace("{PATH_AUTHFILE}", Path.Combine(path, fileauth).Replace("\\", "\\\\"));

            File.WriteAllText(Path.Combine(filepath, fileca), ca);
            File.WriteAllText(Path.Combine(filepath, filecrt), crt);
            File.WriteAllText(Path.Combine(filepath, filekey), key);
            File.WriteAllText(Path.Combine(filepath, fileauth), string.Format("{0}\n{1}", ConnectionManager.Username, ConnectionManager.Password));
            File.WriteAllText(fileovpn, ovpn);

            return fileovpn;
        }

        public static void CleanTempConfig()
        {
            // Deletes only the vpnsvc files in the temp folder; files that SaveUserConfig wrote to
            // another folder stay.
            CleanOpenVPNConfig(Path.Combine(TempPath(), "vpnsvc"));
        }

        /// <summary>
        /// vpnservice is a folder plus base name, without extension. Each of the six derived files
        /// is deleted only if it exists, so the call does nothing for absent files and can run
        /// before any save.
        /// </summary>
        public static void CleanOpenVPNConfig(String vpnservice)
        {
            String fileta = string.Format("{0}_ta.crt", vpnservice);
            String fileca = string.Format("{0}_ca.crt", vpnservice);
            String filecrt = string.Format("{0}.crt", vpnservice);
            String filekey = string.Format("{0}.key", vpnservice);
            String fileauth = string.Format("{0}.auth", vpnservice);
            String fileovpn = string.Format("{0}.ovpn", vpnservice);

            if (File.Exists(fileta))
            {
                File.Delete(fileta);
            }
            if (File.Exists(fileca))
            {
                File.Delete(fileca);
            }
            if (File.Exists(filecrt))
            {
                File.Delete(filecrt);
            }
            if (File.Exists(filekey))
            {
                File.Delete(filekey);
            }
            if (File.Exists(fileauth))
            {
                File.Delete(fileauth);
            }
            if (File.Exists(fileovpn))
            {
                File.Delete(fileovpn);
            }
        }
    }
}
