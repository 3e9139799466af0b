// Stand-in for the client's setup program (vb_client_setup.exe): it installs nothing, it only
// records that it was started, in setup_started.log beside itself.
using System;
using System.IO;

static class Setup
{
    static void Main(string[] args)
    {
        string self = typeof(Setup).Assembly.Location;
        File.AppendAllText(Path.Combine(Path.GetDirectoryName(self), "setup_started.log"), string.Format("{0:s} {1} started{2}", DateTime.Now, self, Environment.NewLine));
    }
}
