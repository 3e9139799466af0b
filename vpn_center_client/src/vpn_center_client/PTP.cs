/*
 * Writes per-device VPN profiles to disk and deletes them again. Each Save method picks
 * SaveConfigTa when the config has a "ta" entry and SaveConfig otherwise. That method decodes the
 * base64 entries, fills the "conf" template with the device port, ConnectionManager.Host and the
 * key-file paths, writes the files and returns the .ovpn path. The id in every file name is the
 * device tag for user configs and ConnectionManager.Username otherwise. CleanOpenVPNConfig deletes
 * the same names for a given folder and id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using it.dratefen.logger;
using it.dratefen.utility;
using it.dratefen.vpnbox.api;

namespace vpn_center_client
{
    class PTP : OpenVPNBase
    {
        /// <summary>
        /// The "svc" folder under the system temp path, created on first use; both folder arguments
        /// of SaveTempConfig come from here.
        /// </summary>
        private static String TempPath()
        {
            String paths = Path.Combine(Path.GetTempPath(), "svc");
            if (!Directory.Exists(paths))
            {
                Directory.CreateDirectory(paths);
            }
            return paths;
        }

        public static String EncodePassword(String password)
        {
            SHA1 sha1 = new SHA1Managed();
            // Lowercase hex of the SHA-1 digest of the UTF-8 bytes, two digits per byte (byte 10
            // gives "0a"), so the result is always 40 characters.
            return String.Join("", sha1.ComputeHash(Encoding.UTF8.GetBytes(password)).Select(b => b.ToString("x2")).ToArray());
        }

        public static String SaveUserConfig(Device device, Dictionary<String, String> config, String path)
        {
            // The empty first path makes every key path in the profile a bare file name, while the
            // files themselves go to path.
            if (config.ContainsKey("ta"))
            {
                return SaveConfigTa(device.tag, device, config, "", path);
            }
            return SaveConfig(device.tag, device, config, "", path);
        }

        public static String SaveTempConfig(Device device, Dictionary<String, String> config)
        {
            if (config.ContainsKey("ta"))
            {
                return SaveConfigTa(ConnectionManager.Username, device, config, TempPath(), TempPath());
            }
            else
            {
                return SaveConfig(ConnectionManager.Username, device, config, TempPath(), TempPath());
            }
        }

        public static String SaveServiceConfig(Device device, Dictionary<String, String> config)
        {
            if (config.ContainsKey("ta"))
            {
                return SaveConfigTa(ConnectionManager.Username, device, config, PATH_CONFIG(), PATH_CONFIG());
            }
            else
            {
                return SaveConfig(ConnectionManager.Username, device, config, PATH_CONFIG(), PATH_CONFIG());
            }
        }

        public static String SaveServiceConfigAuto(Device device, Dictionary<String, String> config)
        {
            // Writes the full set to PATH_CONFIG first and drops that return value; the caller
            // gets the PATH_CONFIG_AUTO profile.
            SaveServiceConfig(device, config);
            if (config.ContainsKey("ta"))
            {
                return SaveConfigTa(ConnectionManager.Username, device, config, PATH_CONFIG_AUTO(), PATH_CONFIG_AUTO());
            }
            else
            {
                return SaveConfig(ConnectionManager.Username, device, config, PATH_CONFIG_AUTO(), PATH_CONFIG_AUTO());
            }
        }

        /// <summary>
        /// path is the folder the profile refers to, filepath the folder written to. A missing
        /// "ta", "ca", "crt", "key" or "conf" entry throws KeyNotFoundException before any file is
        /// written.
        /// </summary>
        private static String SaveConfigTa(String id, Device device, Dictionary<String, String> config, String path, String filepath)
        {
            String ta = VPNBox.unBase64(config["ta"]);
            String ca = VPNBox.unBase64(config["ca"]);
            String crt = VPNBox.unBase64(config["crt"]);
            String key = VPNBox.unBase64(config["key"]);
            String ovpn = VPNBox.unBase64(config["conf"]);

            String filetaname = string.Format("{0}_ta.crt", id);
            String fileca = string.Format("{0}_ca.crt", id);
            String filecrt = string.Format("{0}.crt", id);
            String filekey = string.Format("{0}.key", id);
            String fileauth = string.Format("{0}.auth", id);
            // Id "dev1" with filepath C:\tmp\svc gives C:\tmp\svc\dev1.ovpn.
            String fileovpn = Path.Combine(filepath, string.Format("{0}.ovpn", id));


            // Replace changes every occurrence, and no placeholder is contained in another
            // ("{SERVER}" ends in a brace), so the order of these calls does not matter.
            ovpn = ovpn.Replace("{PORT}", device.port);
            ovpn = ovpn.Replace("{SERVER}", ConnectionManager.Host);
            ovpn = ovpn.Replace("{SERVER_PORT}", device.port);            
            // Each backslash is doubled, so C:\tmp\svc\dev1_ta.crt goes into the profile as
            // C:\\tmp\\svc\\dev1_ta.crt.
            ovpn = ovpn.Replace("{PATH_TA}", Path.Combine(path, filetaname).Replace("\\", "\\\\"));
            ovpn = ovpn.Replace("{PATH_CA}", Path.Combine(path, fileca).Replace("\\", "\\\\"));
            ovpn = ovpn.Replace("{PATH_CERT}", Path.Combine(path, filecrt).Replace("\\", "\\\\"));
            ovpn = ovpn.Replace("{PATH_KEY}", Path.Combine(path, filekey).Replace("\\", "\\\\"));
            ovpn = ovpn.Replace("{PATH_AUTHFILE}", Path.Combine(path, fileauth).Replace("\\", "\\\\"));
                        
            // WriteAllText overwrites existing files, so saving again for the same id replaces the
            // earlier set.
            File.WriteAllText(Path.Combine(filepath, filetaname), ta);
            File.WriteAllText(Path.Combine(filepath, fileca), ca);
            File.WriteAllText(Path.Combine(filepath, filecrt), crt);
            File.WriteAllText(Path.Combine(filepath, filekey), key);
            // Username and password on two lines, separated by a bare newline.
            File.WriteAllText(Path.Combine(filepath, fileauth), string.Format("{0}\n{1}", ConnectionManager.Username, ConnectionManager.Password));
            File.WriteAllText(fileovpn, ovpn);

            return fileovpn;
        }

        /// <summary>
        /// Same steps as SaveConfigTa without the "ta" entry: no _ta.crt is written, and a
        /// {PATH_TA} placeholder is left unreplaced.
        /// </summary>
        private static String SaveConfig(String id, Device device, Dictionary<String, String> config, String path, String filepath)
        {
            String ca = VPNBox.unBase64(config["ca"]);
            String crt = VPNBox.unBase64(config["crt"]);
            String key = VPNBox.unBase64(config["key"]);
            String ovpn = VPNBox.unBase64(config["conf"]);

            String fileca = string.Format("{0}_ca.crt", id);
            String filecrt = string.Format("{0}.crt", id);
            String filekey = string.Format("{0}.key", id);
            String fileauth = string.Format("{0}.auth", id);
            String fileovpn = Path.Combine(filepath, string.Format("{0}.ovpn", id));


            ovpn = ovpn.Replace("{PORT}", device.port);
            ovpn = ovpn.Replace("{SERVER}", ConnectionManager.Host);
            ovpn = ovpn.Replace("{SERVER_PORT}", device.port);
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

        public static void CleanTempConfig(String id)
        {
            CleanOpenVPNConfig(Path.Combine(TempPath(), id));
        }

        public static void CleanServiceConfig(String id)
        {
            CleanOpenVPNConfig(Path.Combine(PATH_CONFIG(), id));
            // Clears both service folders, matching the two sets that SaveServiceConfigAuto
            // writes.
            CleanOpenVPNConfig(Path.Combine(PATH_CONFIG_AUTO(), id));
        }

        /// <summary>
        /// basePath is a folder plus id, without extension. Up to six files are deleted, including
        /// the _ta.crt that SaveConfig never writes, and files that do not exist are skipped.
        /// </summary>
        public static void CleanOpenVPNConfig(String basePath)
        {
            String fileta = string.Format("{0}_ta.crt", basePath);
            String fileca = string.Format("{0}_ca.crt", basePath);
            String filecrt = string.Format("{0}.crt", basePath);
            String filekey = string.Format("{0}.key", basePath);
            String fileauth = string.Format("{0}.auth", basePath);
            String fileovpn = string.Format("{0}.ovpn", basePath);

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

        public static bool IsServiceConfigured()
        {
            // Checks only the profile that SaveServiceConfig writes for the current Username, not
            // its key files.
            String fileovpn = string.Format("{0}.ovpn", Path.Combine(PATH_CONFIG(), ConnectionManager.Username));

            return File.Exists(fileovpn);
        }
    }
}
