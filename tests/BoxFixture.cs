/*
 * Starts two python3 box processes from the solution root, waits until each accepts TCP
 * connections, writes the setup script that the first one serves, and points the workspace at a
 * test subfolder. Dispose kills both processes. Test classes in the "box" collection share one
 * instance through ICollectionFixture, so both processes last for the whole collection. Login only
 * sets ConnectionManager's static host and credentials, so the most recent call decides where
 * every later API call goes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using it.dratefen.vpnbox.api;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs the VPN Box stand-in twice, a Point-to-Point box and a Single-LAN one, the first with
    /// the update feed on port 443 (www.updates.example points here, see README).
    /// </summary>
    public sealed class BoxFixture : IDisposable
    {
        public const string P2P = "127.0.0.1:18443";
        public const string SL = "127.0.0.1:18444";
        public static readonly string Root = FindRoot();
        /// <summary>
        /// When the script runs, it creates a file named after itself plus ".ran". Its path reaches
        /// the first box through --setup.
        /// </summary>
        public readonly string Setup = Path.Combine(Path.GetTempPath(), "vb_test_setup.sh");
        private readonly Process[] boxes;

        public BoxFixture()
        {
            File.WriteAllText(Setup, "#!/bin/sh\ntouch \"$0.ran\"\n");
            boxes = new[]
            {
                Start("seed_p2p.json", 18443, "--feed-port 443 --feed-version 9.0.0.0 --setup " + Setup),
                Start("seed_sl.json", 18444, ""),
            };
            UseWorkspace("vpnbox-tests");
            // Each message box a test leaves open holds a pool thread.
            ThreadPool.SetMinThreads(64, 64);
        }

        internal static void UseWorkspace(string subfolder)
        {
            it.dratefen.simpleworkspace.Workspace.Configure(it.dratefen.simpleworkspace.WorkspaceDirectory.ApplicationData, subfolder, "SENECAVPNBOX", 100, "Workspace.xml");
        }

        private static string FindRoot()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs from the build output folder until VPNBox.sln is found. The trailing '/' is
            // trimmed because GetDirectoryName of "a/b/" returns "a/b", which would never move up.
            while (!File.Exists(Path.Combine(dir, "VPNBox.sln")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        internal static Process Start(string seed, int port, string extra)
        {
            var box = Process.Start(new ProcessStartInfo("python3", string.Format("stubs/vpnbox/vpnbox.py --seed {0} --port {1} --vpn-base 127.0.0.10 {2}", Path.Combine("stubs/vpnbox", seed), port, extra))
            {
                WorkingDirectory = Root,
                UseShellExecute = false,
            });
            // Allows 100 attempts, 100 ms apart, so a box has about 10 seconds to start listening
            // before the exception below.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    // A connection succeeds only once the process listens on the port, and the
                    // probe client is closed at once.
                    using (new TcpClient("127.0.0.1", port))
                        return box;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new Exception("the VPN Box stand-in did not start on port " + port);
        }

        public static void Login(string host, string username, string password)
        {
            ConnectionManager.Host = host;
            ConnectionManager.Username = username;
            ConnectionManager.Password = password;
        }

        public void Dispose()
        {
            foreach (var box in boxes)
            {
                box.Kill();
                // Waiting after Kill makes sure each process has ended before disposal returns.
                box.WaitForExit();
            }
        }
    }

    [CollectionDefinition("box")]
    public class BoxCollection : ICollectionFixture<BoxFixture> { }
}
