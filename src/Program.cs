/*
 * Runs the software-management window modally; the process ends once it closes.
 */
namespace KeyRing
{
    using System;

    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            new ManageSoftware().ShowDialog();
        }
    }
}
