/*
 * Runs a program with the given arguments without the shell and blocks until it exits, for use in
 * test setup.
 */
using System.Diagnostics;

namespace CaptureToText.Tests
{
    internal static class TestSupport
    {
        public static void Run(string file, string args)
        {
            using (Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false }))
                p.WaitForExit();
        }
    }
}
