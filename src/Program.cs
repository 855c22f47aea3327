/*
 * Configures log4net from the application config, then runs MainForm on an STA thread until its
 * message loop ends.
 */
using System;
using System.Windows.Forms;
using log4net.Config;

namespace GalnoTix
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            XmlConfigurator.Configure();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
