/*
 * Opens the driver information window and runs its message loop until it closes.
 */
using System;
using System.Windows.Forms;

namespace DraleVex
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new DriverInfoView());
        }
    }
}
