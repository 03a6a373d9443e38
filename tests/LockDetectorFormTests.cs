/*
 * Tests the lock detector dialog and its Explorer handling against real processes. Each test
 * creates a temporary folder of files and starts helper processes that keep some of those files
 * mapped. It then scans for the holders and either calls the static Explorer helpers directly or
 * runs the form in a message loop. Holders started under the name "explorer" are left out of the
 * list, while the others appear as "name (pid N)". Dialog tests steer the form from its own events
 * or a timer and read ReturnValue after Application.Run returns, and each test kills in a finally
 * block whatever processes it started that are still running.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace lockdetector.tests
{
    public class LockDetectorFormTests
    {
        /// <summary>
        /// Scans the given files with no process names ignored or forced.
        /// </summary>
        static ArrayList Scan(ArrayList files)
        {
            return LockedFilesDetector.GetLockingProceses(files, new ArrayList(), new ArrayList());
        }

        /// <summary>
        /// The dialog as Main opens it for the folder, with the processes found holding its files.
        /// </summary>
        static LockDetectorForm NewForm(string folder)
        {
            ArrayList files = new ArrayList(Directory.GetFiles(folder));
            // The same file list goes to the form beside the scan result, and the folder is parsed
            // as the only command-line argument.
            return new LockDetectorForm(Scan(files), files, ProgramArguments.Parse(new string[] { folder }));
        }

        /// <summary>
        /// Copies the list box entries into an array so Assert.Equal can compare them, which
        /// expects every entry to be a string.
        /// </summary>
        static string[] Items(ListBox list)
        {
            string[] items = new string[list.Items.Count];
            list.Items.CopyTo(items, 0);
            return items;
        }

        [Fact]
        public void ShellExtensionIsUnregisteredBeforeExplorerIsKilled()
        {
            string folder = TestFolder.Create("ext.dll");
            string dll = Path.Combine(folder, "ext.dll");
            // StartHolder copies the helper program under the name "explorer" and returns only
            // once /proc shows ext.dll in its memory map.
            Process explorer = TestFolder.StartHolder("explorer", dll);
            try
            {
                // The tool writes its arguments only while Explorer still holds the DLL.
                string tool = Path.Combine(folder, "tool");
                // The script greps the holder's map, so tool.out exists only if the tool ran while
                // Explorer still had the DLL; run any later, ReadAllText below throws and the test
                // fails.
                File.WriteAllText(tool, "#!/bin/sh\ngrep -q ext.dll /proc/" + explorer.Id +
                                        "/maps && echo \"$@\" > " + tool + ".out\n");
                // The script must be executable before the detector can start it.
                Process.Start("chmod", "+x " + tool).WaitForExit();

                LockDetectorForm.KillExplorersAndRestart(
                    LockDetectorForm.GetExplorerProcesses(Scan(new ArrayList(Directory.GetFiles(folder)))),
                    ProgramArguments.Parse(new string[] {
                        "--registerextensiontool=" + tool, "--shellextensiondll=" + dll }));

                // The tool gets -u followed by the DLL path, and the wait then confirms that
                // Explorer was killed afterwards.
                Assert.Equal("-u " + dll, File.ReadAllText(tool + ".out").Trim());
                Assert.True(explorer.WaitForExit(5000));
            }
            finally
            {
                if (!explorer.HasExited)
                    explorer.Kill();
            }
        }

        [Fact]
        public void ToolThatCannotStartStopsBeforeAnythingIsKilled()
        {
            string folder = TestFolder.Create("ext.dll");
            string dll = Path.Combine(folder, "ext.dll");
            Process explorer = TestFolder.StartHolder("explorer", dll);
            try
            {
                // The tool path names a file that does not exist, so starting it fails, and the
                // detector must report this as an Exception with the fixed prefix.
                Exception ex = Assert.Throws<Exception>(() => LockDetectorForm.KillExplorersAndRestart(
                    new ArrayList { explorer },
                    ProgramArguments.Parse(new string[] {
                        "--registerextensiontool=" + Path.Combine(folder, "missing"), "--shellextensiondll=" + dll })));

                Assert.StartsWith("Error unregistering Windows Explorer shell extension: ", ex.Message);
                // Explorer is still alive 200 ms later, so the kill step was never reached.
                Assert.False(explorer.WaitForExit(200));
            }
            finally
            {
                // Killed without a check, since the test expects it to be running.
                explorer.Kill();
            }
        }

        [Fact]
        public void DialogListsUserProcessesRefreshesAndContinuesOnceNothingHolds()
        {
            string folder = TestFolder.Create("a.dll", "ext.dll");
            Process explorer = TestFolder.StartHolder("explorer", Path.Combine(folder, "ext.dll"));
            Process user = TestFolder.StartHolder("user", Path.Combine(folder, "a.dll"));
            Process later = null;
            try
            {
                LockDetectorForm form = NewForm(folder);
                ListBox list = (ListBox)form.Controls["processListBox"];
                Button refresh = (Button)form.Controls["RefreshButton"];
                string[] refreshed = null;

                // Explorer also holds a file, yet only the user process is listed.
                Assert.Equal(new string[] { "user (pid " + user.Id + ")" }, Items(list));

                // Once the form is visible, a new holder takes a.dll and Refresh is clicked, so
                // the refreshed list must include it.
                form.Shown += delegate
                {
                    later = TestFolder.StartHolder("later", Path.Combine(folder, "a.dll"));
                    refresh.PerformClick();
                };
                // Acts on the first time Refresh turns enabled again, taken as the end of the
                // refresh; the refreshed check keeps later enable changes from repeating it.
                refresh.EnabledChanged += delegate
                {
                    if (!refresh.Enabled || refreshed != null)
                        return;

                    refreshed = Items(list);
                    // Every holder, Explorer included, is killed and waited for so that no mapping
                    // is left when OK is clicked.
                    foreach (Process p in new Process[] { explorer, user, later })
                    {
                        p.Kill();
                        p.WaitForExit();
                    }
                    // BeginInvoke queues the OK click to run after this handler returns instead of
                    // inside the EnabledChanged event.
                    form.BeginInvoke(new MethodInvoker(((Button)form.Controls["OkButton"]).PerformClick));
                };
                Application.Run(form);

                Assert.Equal(new string[] {
                    "user (pid " + user.Id + ")", "later (pid " + later.Id + ")" }, refreshed);
                // 0 is expected once OK finds nothing holding the files.
                Assert.Equal(0, form.ReturnValue);
            }
            finally
            {
                foreach (Process p in new Process[] { explorer, user, later })
                {
                    if (p != null && !p.HasExited)
                        p.Kill();
                }
            }
        }

        [Fact]
        public void KillThatLeavesAnotherHolderKeepsTheDialogOpenWithIt()
        {
            string folder = TestFolder.Create("a.dll", "ext.dll");
            Process explorer = TestFolder.StartHolder("explorer", Path.Combine(folder, "ext.dll"));
            Process later = null;
            try
            {
                LockDetectorForm form = NewForm(folder);
                ListBox list = (ListBox)form.Controls["processListBox"];
                string[] shown = null;

                // OK is clicked as soon as the form shows; with only Explorer holding a file this
                // puts up the question that the timer answers.
                form.Shown += delegate { ((Button)form.Controls["OkButton"]).PerformClick(); };
                // A Windows Forms timer ticks on the UI thread through the message loop, including
                // while a modal box runs its own loop, so it can click that box's buttons.
                Timer timer = new Timer();
                timer.Interval = 50;
                timer.Tick += delegate
                {
                    // Another application takes the files while the question is up, and the
                    // dialog shows it once the kill is done.
                    foreach (Form box in Application.OpenForms)
                    {
                        // Any other open form with controls is taken to be a box raised by the
                        // dialog.
                        if (box != form && box.Controls.Count > 0)
                        {
                            // The new holder starts once, during the first box and before that box
                            // is answered.
                            if (later == null)
                                later = TestFolder.StartHolder("later", Path.Combine(folder, "a.dll"));
                            // The first button: Yes to the question, OK to any message.
                            ((Button)box.Controls[0]).PerformClick();
                            return;
                        }
                    }
                    // When no box is open, the new holder exists and the list has filled, the list
                    // is captured once and Cancel closes the dialog.
                    if (later != null && list.Items.Count > 0 && shown == null)
                    {
                        shown = Items(list);
                        ((Button)form.Controls["cancelButt"]).PerformClick();
                    }
                };
                timer.Start();
                Application.Run(form);
                timer.Dispose();

                Assert.Equal(new string[] { "later (pid " + later.Id + ")" }, shown);
                // 2 is the result of leaving through Cancel.
                Assert.Equal(2, form.ReturnValue);
            }
            finally
            {
                foreach (Process p in new Process[] { explorer, later })
                {
                    if (p != null && !p.HasExited)
                        p.Kill();
                }
            }
        }
    }
}
