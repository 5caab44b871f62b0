/*
 * Entry point: runs a Launcher window on a single-threaded apartment thread until it closes.
 */
using System;
using System.Windows.Forms;

namespace ScratchLauncher
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new Launcher());
        }
    }
}
