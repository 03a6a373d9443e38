/*
 * Entry point that turns the command line and a scan for locked files into an exit code. It
 * returns 0 when nothing holds the files, 1 on missing arguments or any exception, and 2 when the
 * user declines or locks remain. Only the top level of each directory is searched for .dll and
 * .exe entries. When every locking process is an explorer, the question and the kill happen
 * without a window; otherwise LockDetectorForm opens and its ReturnValue is returned.
 */
using System;
using System.Collections;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

using lockdetector.Properties;

namespace lockdetector
{
    internal static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            try
            {
                ProgramArguments programArguments = ProgramArguments.Parse(args);
                if (programArguments == null)
                    return 1;

                ArrayList fileList=new ArrayList();

                foreach (string directory in programArguments.DirectoryList)
                {
                    // Entries come back as full paths because Parse stored full directory paths,
                    // which is the form the module paths they are compared with take.
                    fileList.AddRange(
                            Directory.GetFileSystemEntries(directory, "*.dll"));

                    fileList.AddRange(
                            Directory.GetFileSystemEntries(directory, "*.exe"));
                }

                ArrayList processList = LockedFilesDetector.GetLockingProceses(
                    fileList,
                    programArguments.IgnoredProcessList,
                    programArguments.ForceToCheckProcessList);

                // Computed before the empty check. Equal counts below mean that every locking
                // process is an explorer.
                ArrayList explorerProcessList = LockDetectorForm.GetExplorerProcesses(
                    processList);

                if (processList.Count == 0)
                {
                    // no process locks, simply return
                    return 0;
                }

                if (processList.Count == explorerProcessList.Count)
                {
                    // all the locked processes are Windows Explorer instances

                    if (LockDetectorForm.AskForKillExplorers(explorerProcessList)
                        != DialogResult.Yes)
                        return 2;

                    LockDetectorForm.KillExplorersAndRestart(explorerProcessList,
                                                             programArguments);

                    // Rescans with the same file list; anything still locking, explorer or not,
                    // gives 2.
                    ArrayList afterKillProcessList = LockedFilesDetector.GetLockingProceses(
                        fileList,
                        programArguments.IgnoredProcessList,
                        programArguments.ForceToCheckProcessList);

                    if (afterKillProcessList.Count > 0)
                    {
                        LockDetectorForm.ShowKillExploreresError();
                        return 2;
                    }

                    return 0;
                }

                LockDetectorForm form = new LockDetectorForm(
                    processList,
                    fileList,
                    programArguments);

                Application.Run(form);

                return form.ReturnValue;
            }
            catch (Exception ex)
            {
                // Also catches failures from Parse and from listing the directories.
                MessageBox.Show("Error detecting locked files: " + ex.Message + " " + ex.StackTrace,
                                "Example Code Vault",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
                return 1;
            }
        }
    }
}
