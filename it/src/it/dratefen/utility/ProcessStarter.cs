/*
 * Starts file in a new process, through the shell when shellExecute is true.
 */
using System.Diagnostics;

namespace it.dratefen.utility
{
    public class ProcessStarter
    {
        public static Process Open(string file, bool shellExecute)
        {
            return Process.Start(new ProcessStartInfo(file) { UseShellExecute = shellExecute });
        }
    }
}
