/*
 * Shows the processes that still hold the scanned files and lets the user rescan, give up, or
 * continue once they are closed. Each rescan runs LockedFilesDetector on a BackgroundWorker, which
 * replaces the shared mProcessList. The worker's completed handler, raised back on the UI thread,
 * refills the list box and re-enables the buttons. Continue rescans first; if the only processes
 * left are named explorer, it asks to end them, ends them on another worker and rescans once more.
 * ReturnValue stays 2 unless a scan comes back clean, when it becomes 0 and the form closes.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

using lockdetector.Properties;

namespace lockdetector
{
    public class LockDetectorForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// The lists are held by reference. mProcessList is replaced by later scans, while
        /// mFileList and mArguments are reused for every rescan. The first fill shows the scan the
        /// caller already made, so no worker runs at start.
        /// </summary>
        public LockDetectorForm(
            ArrayList processList,
            ArrayList fileList,
            ProgramArguments arguments)
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();

            // Runs after InitializeComponent, so the controls already exist; those without their
            // own font inherit the form's font.
            InitializeTheme();

            mProcessList = processList;
            mFileList = fileList;
            mArguments = arguments;

            FillProcessList();
        }

        /// <summary>
        /// Main uses this as the process exit code. It is 0 after a clean scan; otherwise it keeps
        /// its initial 2, including when the form is closed by Cancel or the title bar.
        /// </summary>
        public int ReturnValue
        {
            get { return mReturnValue; }
        }

        /// <summary>
        /// Rebuilds the list from mProcessList, leaving out processes named exactly explorer, which
        /// the kill step on Continue deals with instead. A process named notepad with id 1234 is
        /// shown as notepad (pid 1234).
        /// </summary>
        void FillProcessList()
        {
            try
            {
                processListBox.BeginUpdate();
                processListBox.Items.Clear();

                // A null list leaves the box empty, and the finally block still ends the update.
                if (mProcessList == null)
                    return;

                foreach(Process p in mProcessList)
                {
                    if (p.ProcessName == EXPLORER_PROCESS_NAME)
                        continue;

                    processListBox.Items.Add(
                        string.Format("{0} (pid {1})",
                        p.ProcessName, p.Id));
                }
            }
            finally
            {
                processListBox.EndUpdate();
            }
        }

        void cancelButt_Click(object sender, System.EventArgs e)
        {
            // Leaves mReturnValue at 2, so Main reports that the locks were not resolved.
            Close();
        }

        void RefreshButton_Click(object sender, System.EventArgs e)
        {
            processListBox.Items.Clear();
            // The placeholder stays until the completed handler calls FillProcessList, which
            // clears it.
            processListBox.Items.Add("Loading...");

            // Disabled so that no second scan can start while this one is still writing
            // mProcessList.
            SetApplicationEnablement(false);

            // The worker is created on the UI thread, so its RunWorkerCompleted event is raised
            // back on that thread, where controls may be touched.
            BackgroundWorker bg = new BackgroundWorker();
            bg.DoWork += new DoWorkEventHandler(this.worker_DoWork);
            bg.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.worker_RunWorkerCompleted);
            bg.RunWorkerAsync();

            this.Cursor = Cursors.WaitCursor;
        }

        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            this.Cursor = Cursors.Default;
            try
            {
                FillProcessList();
            }
            finally
            {
                // Re-enabled in finally, so a refill that throws cannot leave the form without
                // working buttons.
                SetApplicationEnablement(true);
            }
        }

        /// <summary>
        /// Runs on a worker thread and swaps in a new list. The UI thread reads mProcessList only
        /// in the constructor and in completed handlers, that is, after the worker has finished.
        /// </summary>
        void CalculateLockingProcessList()
        {
           mProcessList = LockedFilesDetector.GetLockingProceses(
                mFileList,
                mArguments.IgnoredProcessList,
                mArguments.ForceToCheckProcessList); 
        }

        void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            CalculateLockingProcessList();
        }
        void SetApplicationEnablement(bool enabled)
        {
            OkButton.Enabled = enabled;
            cancelButt.Enabled = enabled;
            RefreshButton.Enabled = enabled;
        }

        void OkButton_Click(object sender, System.EventArgs e)
        {
            // Continue starts from a fresh scan, so the decision below uses the processes running
            // now rather than those shown earlier.
            SetApplicationEnablement(false);

            BackgroundWorker bg = new BackgroundWorker();
            bg.DoWork += new DoWorkEventHandler(this.okWorker_DoWork);
            bg.RunWorkerCompleted
                += new RunWorkerCompletedEventHandler(this.okWorker_RunWorkerCompleted);

            bg.RunWorkerAsync();

            this.Cursor = Cursors.WaitCursor;
        }

        /// <summary>
        /// Decides what Continue does from the fresh scan. Any process not named explorer keeps the
        /// form open with a warning. A scan with no explorer either closes the form with 0.
        /// Otherwise the user is asked about ending the explorers. For example, a scan of notepad
        /// and explorer warns, while a scan of two explorers asks, using the multi-instance
        /// message.
        /// </summary>
        void okWorker_RunWorkerCompleted(
            object sender, RunWorkerCompletedEventArgs e)
        {
            this.Cursor = Cursors.Default;

            FillProcessList();

            // Re-enabled before the checks, so every early return below leaves the form usable.
            SetApplicationEnablement(true);

            if (ProcessesRemaining())
            {
                MessageBox.Show(Owner,
                                "The applications on the list need to be closed in order " +
                                "to continue with the installation.",
                                "Example Code Vault",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Warning);
                return;
            }

            ArrayList explorerProcessList = GetExplorerProcesses(mProcessList);
            // Reached only when no non-explorer process is left, so an empty explorer list means
            // the scan is clean.
            if (explorerProcessList.Count == 0)
            {
                mReturnValue = 0;
                Close();
                return;
            }

            // No and Cancel both keep the form open with the buttons enabled.
            if (AskForKillExplorers(explorerProcessList) != DialogResult.Yes)
                return;

            SetApplicationEnablement(false);

            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork
                += new DoWorkEventHandler(this.killWorker_DoWork);
            bw.RunWorkerCompleted
                += new RunWorkerCompletedEventHandler(this.killWorker_RunWorkerCompleted);

            // The explorer list reaches the worker as e.Argument rather than through a field.
            bw.RunWorkerAsync(explorerProcessList);

            this.Cursor = Cursors.WaitCursor;
        }

        /// <summary>
        /// Also called by Main when every locking process is an explorer. The first button, Yes, is
        /// the default.
        /// </summary>
        public static DialogResult AskForKillExplorers(
            ArrayList explorerProcessList)
        {
            return MessageBox.Show(
                GetQuestionMessage(explorerProcessList),
                                   "Example Code Vault",
                                   MessageBoxButtons.YesNoCancel,
                                   MessageBoxIcon.Information,
                                   MessageBoxDefaultButton.Button1);
        }

        void okWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            CalculateLockingProcessList();
        }

        /// <summary>
        /// Returns true at the first process not named explorer; an empty list gives false.
        /// </summary>
        bool ProcessesRemaining()
        {
            foreach (Process p in mProcessList)
            {
                if (p.ProcessName == EXPLORER_PROCESS_NAME)
                    continue;

                return true;
            }

            return false;
        }

        /// <summary>
        /// A single explorer gets the short question. Two or more also warn that the other
        /// instances are closed but not restarted.
        /// </summary>
        static string GetQuestionMessage(ArrayList list)
        {
            if (list.Count == 1)
            {
                return "Example Code Vault needs to restart Windows Explorer in " +
                    "order to proceed. Do you want to continue?";
            }

            return "Example Code Vault needs to restart Windows Explorer in order to proceed. " +
                   "Other running instances of Windows Explorer from other users have " +
                   "been detected. The Windows Explorer will be closed for those users, " +
                   "but will not be restarted. Do you want to continue?"; 
        }

        /// <summary>
        /// The form closes with 0 only when the fresh scan is empty. A failure of the kill worker
        /// is shown as it is; else the kill error is shown only while a shell process still
        /// appears. Other processes that appeared meanwhile are shown in the list instead.
        /// </summary>
        void killWorker_RunWorkerCompleted(
            object sender, RunWorkerCompletedEventArgs e)
        {
            this.Cursor = Cursors.Default;

            // mProcessList was refreshed in the worker's finally block, so it shows the system as
            // it is after the kill attempt.
            if (mProcessList.Count == 0)
            {
                mReturnValue = 0;
                Close();
                return;
            }

            if (e.Error != null)
                MessageBox.Show(e.Error.Message, "Example Code Vault",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
            else if (GetExplorerProcesses(mProcessList).Count > 0)
                ShowKillExploreresError();
            SetApplicationEnablement(true);
            // The refill runs after the messages, so the list shows whatever the post-kill scan
            // found.
            FillProcessList();
        }

        /// <summary>
        /// Also shown by Main when locks remain after the explorers were ended.
        /// </summary>
        public static void ShowKillExploreresError()
        {
            MessageBox.Show("Some Windows Explorer processes could not be " +
                            "killed, please, try to kill them manually",
                "Example Code Vault",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }

        /// <summary>
        /// The rescan sits in finally, so mProcessList is updated even when the kill throws. The
        /// exception still reaches RunWorkerCompleted as e.Error.
        /// </summary>
        void killWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                KillExplorersAndRestart(e.Argument as ArrayList, mArguments);
            }
            finally
            {
                CalculateLockingProcessList();
            }
        }

        /// <summary>
        /// The extension is unregistered before any shell process is ended. A null list does
        /// nothing. Each kill waits for the process to end. A failed kill is reported, and the
        /// remaining processes are still attempted.
        /// </summary>
        public static void KillExplorersAndRestart(
            ArrayList explorers, ProgramArguments arguments)
        {
            if (explorers == null)
                return;

            // If unregistration throws, the exception propagates before the loop starts, so no
            // explorer is ended.
            UnregisterShellExtension(arguments);
            foreach (Process p in explorers)
            {
                try
                {
                    p.Kill();
                    p.WaitForExit();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error restarting Windows Explorer: " + ex.Message,
                                "Example Code Vault",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Runs the tool with -u and the quoted DLL path, without a window. It is skipped when
        /// either path was not given. It waits at most 5000 ms and goes on even if the tool is
        /// still running. Any failure, including a failed start, is rethrown as a plain Exception
        /// whose message names this step.
        /// </summary>
        static void UnregisterShellExtension(ProgramArguments arguments)
        {
            try
            {
                if (arguments.RegisterExtensionToolPath == null ||
                    arguments.ShellExtensionDllPath == null)
                    return;

                ProcessStartInfo si = new ProcessStartInfo();
                si.FileName = arguments.RegisterExtensionToolPath;
                si.Arguments = String.Format(
                    "-u \"{0}\"",
                    arguments.ShellExtensionDllPath);
                si.CreateNoWindow = true;
                si.UseShellExecute = false;

                using (Process p = Process.Start(si))
                {
                    p.WaitForExit(5000);
                }
            }
            catch(Exception ex)
            {
                throw new Exception("Error unregistering Windows Explorer " +
                                    "shell extension: " + ex.Message);
            }
        }

        /// <summary>
        /// Keeps only processes whose name is exactly explorer, in the given order. A list without
        /// any returns an empty list, not null.
        /// </summary>
        public static ArrayList GetExplorerProcesses(ArrayList processList)
        {
            ArrayList explorerProcessList = new ArrayList();

            foreach(Process p in processList)
            {
                if (p.ProcessName != EXPLORER_PROCESS_NAME)
                    continue;

                explorerProcessList.Add(p);
            }

            return explorerProcessList;
        }

        void InitializeTheme()
        {
            this.Font = SystemFonts.MessageBoxFont;
        }
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if (components != null) 
                {
                    components.Dispose();
                }
            }

            base.Dispose( disposing );
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        void InitializeComponent()
        {
            ComponentResourceManager resources = new
                ComponentResourceManager(typeof(LockDetectorForm));
            this.cancelButt = new System.Windows.Forms.Button();
            this.OkButton = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.RefreshButton = new System.Windows.Forms.Button();
            this.processListBox = new System.Windows.Forms.ListBox();
            this.SuspendLayout();
            // 
            // cancelButt
            // 
            this.cancelButt.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right))));
            this.cancelButt.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButt.Location = new System.Drawing.Point(413, 146);
            this.cancelButt.Name = "cancelButt";
            this.cancelButt.Size = new System.Drawing.Size(75, 23);
            this.cancelButt.TabIndex = 1;
            this.cancelButt.Text = "Cancel";
            this.cancelButt.UseVisualStyleBackColor = true;
            this.cancelButt.Click += new System.EventHandler(this.cancelButt_Click);
            // 
            // OkButton
            // 
            this.OkButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.OkButton.Location = new System.Drawing.Point(332, 146);
            this.OkButton.Name = "OkButton";
            this.OkButton.Size = new System.Drawing.Size(75, 23);
            this.OkButton.TabIndex = 2;
            this.OkButton.Text = "Continue";
            this.OkButton.UseVisualStyleBackColor = true;
            this.OkButton.Click += new System.EventHandler(this.OkButton_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(9, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(428, 13);
            this.label1.TabIndex = 3;
            this.label1.Text = "These applications need to be closed by the user in order to continue with the i" +
    "nstallation:";
            // 
            // RefreshButton
            // 
            this.RefreshButton.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left))));
            this.RefreshButton.Location = new System.Drawing.Point(12, 146);
            this.RefreshButton.Name = "RefreshButton";
            this.RefreshButton.Size = new System.Drawing.Size(86, 23);
            this.RefreshButton.TabIndex = 4;
            this.RefreshButton.Text = "Refresh list";
            this.RefreshButton.UseVisualStyleBackColor = true;
            this.RefreshButton.Click += new System.EventHandler(this.RefreshButton_Click);
            // 
            // processListBox
            // 
            this.processListBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.processListBox.FormattingEnabled = true;
            this.processListBox.Location = new System.Drawing.Point(12, 30);
            this.processListBox.Name = "processListBox";
            this.processListBox.Size = new System.Drawing.Size(476, 108);
            this.processListBox.TabIndex = 0;
            // 
            // LockDetectorForm
            // 
            this.AcceptButton = this.OkButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF( 6F, 13F );
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cancelButt;
            this.ClientSize = new System.Drawing.Size(498, 175);
            this.Controls.Add(this.RefreshButton);
            this.Controls.Add(this.processListBox);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.OkButton);
            this.Controls.Add(this.cancelButt);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "LockDetectorForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Close processes";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Compared with Process.ProcessName, which has no .exe suffix. Every comparison with it in
        /// this class is case-sensitive.
        /// </summary>
        static string EXPLORER_PROCESS_NAME = "explorer";

        /// <summary>
        /// Files from the command-line directories, reused unchanged by every rescan.
        /// </summary>
        ArrayList mFileList;
        /// <summary>
        /// The current locking processes, explorers included; each scan replaces the whole list.
        /// </summary>
        ArrayList mProcessList;
        ProgramArguments mArguments;

        /// <summary>
        /// Exit code reported through ReturnValue. It starts at 2 and is set to 0 only just before
        /// a successful close.
        /// </summary>
        int mReturnValue = 2;

        System.ComponentModel.IContainer components = null;
        private Button cancelButt;
        private Button OkButton;
        private Label label1;
        private Button RefreshButton;
        private ListBox processListBox;
    }
}
