/*
 * Shows standard message boxes under the shared DialogTitle. Errors and warnings are logged before
 * they are shown, while info and yes/no prompts are not. Every box goes through Show, which raises
 * DialogOpened for as long as the box is open.
 */
using System;
using System.Windows.Forms;
using it.dratefen.logger;

namespace it.dratefen.utility
{
    /// <summary>
    /// Message boxes under one title. DialogOpened is true while one of them is shown.
    /// </summary>
    public class HelperDialog
    {
        public static string DialogTitle { get; set; } = "";
        public static bool DialogOpened { get; private set; }

        private static DialogResult Show(string message, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            // The finally clears the flag even when MessageBox.Show throws.
            DialogOpened = true;
            try
            {
                return MessageBox.Show(message, DialogTitle, buttons, icon);
            }
            finally
            {
                DialogOpened = false;
            }
        }

        public static void ErrorDialog(string message, Exception ex = null)
        {
            Logger.Add(LogLevel.ERROR, message, ex);
            Show(message, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public static void WarningDialog(string message)
        {
            Logger.Add(LogLevel.WARN, message);
            Show(message, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        public static void InfoDialog(string message)
        {
            Show(message, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public static bool YesNoDialog(string message)
        {
            // Only Yes gives true; any other result gives false.
            return Show(message, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }
    }
}
