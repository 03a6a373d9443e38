/*
 * Runs the built program under mono as a separate process and checks its exit code: 1 with no
 * arguments and 0 for a folder whose files no process holds.
 */
using System.Diagnostics;
using Xunit;

namespace lockdetector.tests
{
    public class ProgramTests
    {
        static int Run(string arguments)
        {
            // The assembly path is quoted so that a location containing spaces stays one argument.
            ProcessStartInfo si = new ProcessStartInfo("mono",
                "\"" + typeof(ProgramArguments).Assembly.Location + "\" " + arguments);
            si.UseShellExecute = false;

            using (Process p = Process.Start(si))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        [Fact]
        public void NoArgumentsExitsWithOne()
        {
            Assert.Equal(1, Run(""));
        }

        [Fact]
        public void FolderThatNothingHoldsExitsWithZero()
        {
            Assert.Equal(0, Run("\"" + TestFolder.Create("a.dll", "b.exe") + "\""));
        }
    }
}
