/*
 * Starts the form in auto mode when the first command-line argument equals "auto" in any letter
 * case, otherwise in normal mode; other arguments are ignored.
 */
using System;
using System.Windows.Forms;

namespace Lannoto.ErrorReporter
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            bool runAuto = false;
            if (args != null && args.Length > 0 && args[0].Equals("auto", StringComparison.OrdinalIgnoreCase))
            {
                runAuto = true;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (runAuto)
            {
                Application.Run(new Form1(true));
            }
            else
            {
                Application.Run(new Form1());
            }
        }
    }
}
