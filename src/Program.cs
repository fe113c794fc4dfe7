/*
 * Starts the program by running its main window on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace BCReport
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new Form1());
        }
    }
}
