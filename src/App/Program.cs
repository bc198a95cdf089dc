/*
 * Starts Windows Forms on an STA thread and runs LauncherForm until it closes.
 */
using System;
using System.Windows.Forms;

namespace FendaNix.App
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new LauncherForm());
        }
    }
}
