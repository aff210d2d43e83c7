/*
 * Sets a static flag when the exact switch "/i" appears among the arguments, then runs a Wizard
 * form on the Windows Forms message loop.
 */
namespace SerialFirmwareUpdater
{
    using System;
    using System.Windows.Forms;

    internal static class Program
    {
        public static bool InternetCheck;

        [STAThread]
        private static void Main(string[] args)
        {
            foreach (string arg in args)
            {
                // Exact, case-sensitive match: "/I" or "-i" leaves the flag false.
                if (arg == "/i")
                {
                    InternetCheck = true;
                }
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Wizard());
        }
    }
}
