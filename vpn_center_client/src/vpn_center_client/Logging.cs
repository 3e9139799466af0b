/*
 * Passes a file name built from the current local time to Logger.ToFile, as
 * vpncenter_client_yyyyMMdd_HHmmss.log, or with an _error suffix after first adding a debug entry
 * for the given exception. Any failure, including one in the write, is swallowed.
 */
using System;

using it.dratefen.simpleworkspace;

using it.dratefen.logger;

namespace vpn_center_client
{
    class Logging : it.dratefen.logger.Logger
    {
        #region DEBUG LOG

        public static void Dump(string data)
        {
            try
            {
                string yy = DateTime.Now.Year.ToString();
                // Two-digit padding, so month 3 becomes "03" and the names sort by time.
                string mm = DateTime.Now.Month.ToString().PadLeft(2, '0');
                string dd = DateTime.Now.Day.ToString().PadLeft(2, '0');

                string hh = DateTime.Now.Hour.ToString().PadLeft(2, '0');
                string mn = DateTime.Now.Minute.ToString().PadLeft(2, '0');
                string ss = DateTime.Now.Second.ToString().PadLeft(2, '0');

                Logger.ToFile(string.Format("vpncenter_client_{0}{1}{2}_{3}{4}{5}.log", yy, mm, dd, hh, mn, ss));
            }
            catch (Exception) { }
        }

        public static void Dump(string data, Exception ex)
        {
            try
            {
                string yy = DateTime.Now.Year.ToString();
                string mm = DateTime.Now.Month.ToString().PadLeft(2, '0');
                string dd = DateTime.Now.Day.ToString().PadLeft(2, '0');

                string hh = DateTime.Now.Hour.ToString().PadLeft(2, '0');
                string mn = DateTime.Now.Minute.ToString().PadLeft(2, '0');
                string ss = DateTime.Now.Second.ToString().PadLeft(2, '0');

                string filename = string.Format("vpncenter_client_{0}{1}{2}_{3}{4}{5}_error.log", yy, mm, dd, hh, mn, ss);

                // Added before the write, so the error is in the file that is written.
                Logger.Add(LogLevel.EDEBUG, data, ex);
                Logger.ToFile(filename);
            }
            catch (Exception) { }
        }

        #endregion
    }
}
