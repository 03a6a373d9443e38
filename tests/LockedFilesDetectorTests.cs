/*
 * Checks which processes the detector reports for a folder's files and compares them by process
 * ID. Helper processes keep the chosen files mapped. ScanIds turns each scan into a list of IDs,
 * taking the ignore and force name lists as arrays.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace lockdetector.tests
{
    public class LockedFilesDetectorTests
    {
        static List<int> ScanIds(string folder, string[] ignored, string[] forced)
        {
            List<int> ids = new List<int>();
            foreach (Process p in LockedFilesDetector.GetLockingProceses(
                new ArrayList(Directory.GetFiles(folder)), new ArrayList(ignored), new ArrayList(forced)))
            {
                ids.Add(p.Id);
            }

            return ids;
        }

        [Fact]
        public void ProcessHoldingADllOfTheFolderIsFoundUnlessIgnored()
        {
            // The folder also holds b.exe, which nothing maps, so the scan must cope with files
            // that no process holds.
            string folder = TestFolder.Create("a.dll", "b.exe");
            Process holder = TestFolder.StartHolder("holder", Path.Combine(folder, "a.dll"));
            try
            {
                Assert.Contains(holder.Id, ScanIds(folder, new string[0], new string[0]));
                // The ignore entry is upper case while the process is named holder, so ignoring
                // matches names regardless of case.
                Assert.DoesNotContain(holder.Id, ScanIds(folder, new string[] { "HOLDER" }, new string[0]));
            }
            finally
            {
                holder.Kill();
            }
        }

        [Fact]
        public void ForcedProcessIsFoundWithoutModuleUnlessAlsoIgnored()
        {
            string folder = TestFolder.Create("a.dll");
            // The forced process maps a file in another folder, so the scan can find it only by
            // its name.
            Process holder = TestFolder.StartHolder("forced", Path.Combine(TestFolder.Create("other.dll"), "other.dll"));
            try
            {
                Assert.Contains(holder.Id, ScanIds(folder, new string[0], new string[] { "forced" }));
                // Named in both lists, the process is left out, so ignoring wins over forcing.
                Assert.DoesNotContain(holder.Id, ScanIds(folder, new string[] { "forced" }, new string[] { "forced" }));
            }
            finally
            {
                holder.Kill();
            }
        }
    }
}
