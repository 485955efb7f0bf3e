/*
 * Windows Forms entry point; runs MainForm on an STA thread until it closes.
 */
using System;
using System.Windows.Forms;

namespace Melritia.LicenseTool.Gui
{
    internal static class Program
    {
        [STAThread]
        private static void Main() => Application.Run(new MainForm());
    }
}
