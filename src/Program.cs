/*
 * Sets up WinForms visual styles and GDI text rendering, then runs the UPDATER form until it
 * closes.
 */
using System;
using System.Windows.Forms;

namespace Snake_UPDATER
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new UPDATER());
        }
    }
}
