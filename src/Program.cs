/*
 * Starts the Windows Forms application with visual styles enabled and runs MainForm as the main
 * window until it closes.
 */
using System;

namespace Urit5160
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            System.Windows.Forms.Application.Run(new MainForm());
        }
    }
}
