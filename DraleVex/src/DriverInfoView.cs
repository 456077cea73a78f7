/*
 * Shows a window that scans driver files and registry entries on two background workers at once
 * and streams each match into a list on its own tab. The constructor starts both scans, and each
 * worker reports progress to the UI thread, which either adds a row or updates that tab's status
 * text. When both workers have finished, the title changes to Done and Save is enabled, which
 * writes both lists to a text file. Closing during a scan is deferred until both workers stop.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using RegistryLibrary;

namespace DraleVex
{
    /// <summary>
    /// Tabbed form whose lists are filled only by progress reports from the two workers.
    /// </summary>
    public class DriverInfoView : System.Windows.Forms.Form
    {
        /// <summary>
        /// Each flag is set by its worker's completion handler, and checking both tells whether
        /// scanning is over.
        /// </summary>
        bool driverFilesWorkerDone;
        bool registryScannerWorkerDone;
        /// <summary>
        /// Set when the user tried to close mid-scan, so each completion handler retries the close.
        /// </summary>
        bool closeDriverInfoViewPending;
        /// <summary>
        /// Caption taken from the designer, so the Scanning and Done suffixes replace each other
        /// instead of stacking.
        /// </summary>
        string origTitle;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.TabPage tabPage1;
        private System.Windows.Forms.TabPage tabPage2;
        private System.ComponentModel.BackgroundWorker driverFilesWorker;
        private System.ComponentModel.BackgroundWorker registryScannerWorker;
        private System.Windows.Forms.Button buttonSave;
        private System.Windows.Forms.SaveFileDialog saveDriverInformation;
        private System.Windows.Forms.ListView driverFiles;
        private System.Windows.Forms.ColumnHeader filename;
        private System.Windows.Forms.ColumnHeader version;
        private System.Windows.Forms.ColumnHeader fullPath;
        private System.Windows.Forms.ListView registryEntries;
        private System.Windows.Forms.ColumnHeader key;
        private System.Windows.Forms.ColumnHeader value;
        private System.Windows.Forms.ContextMenuStrip contextMenu;
        private System.Windows.Forms.ToolStripMenuItem copyToolStripMenuItem;
        private StatusStrip registryEntriesStatusBar;
        private StatusStrip driverFilesStatusBar;
        private ToolStripStatusLabel toolStripStatusLabel1;
        private ToolStripStatusLabel toolStripStatusLabel2;
        private ToolStripStatusLabel driverFilesStatus;
        private ToolStripStatusLabel registryEntriesStatus;

        /// <summary>
        /// Progress and completion handlers are attached here, while DoWork is attached in
        /// InitializeComponent. All of them must be in place before RunWorkerAsync, or early
        /// reports would be lost.
        /// </summary>
        public DriverInfoView()
        {
            InitializeComponent();
            driverFilesWorker.ProgressChanged += new ProgressChangedEventHandler(driverFilesWorker_ProgressChanged);
            driverFilesWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(driverFilesWorker_RunWorkerCompleted);
            registryScannerWorker.ProgressChanged += new ProgressChangedEventHandler(registryScannerWorker_ProgressChanged);
            registryScannerWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(registryScannerWorker_RunWorkerCompleted);
            this.FormClosing += new FormClosingEventHandler(DriverInfoView_FormClosing);

            origTitle = this.Text;
            this.Text = String.Format("{0} - Scanning...", origTitle);
            driverFilesStatus.Text = "Scanning...";
            // The scanner object travels as the worker argument and is cast back in DoWork, so
            // argument type and handler must match.
            driverFilesWorker.RunWorkerAsync(new DriverFiles());
            registryEntriesStatus.Text = "Scanning...";
            registryScannerWorker.RunWorkerAsync(new RegistryScanner());
        }

        /// <summary>
        /// Called from both completion handlers, so only the second one to finish moves the title
        /// to Done and enables Save.
        /// </summary>
        private void isWorkDone()
        {
            if (registryScannerWorkerDone && driverFilesWorkerDone)
            {
                this.Text = String.Format("{0} - Done", origTitle);
                buttonSave.Enabled = true;
            }
        }

        /// <summary>
        /// While either worker runs, the close is refused and cancellation is requested. The
        /// completion handlers call Close again, and once both flags are set this check lets it
        /// through.
        /// </summary>
        private void DriverInfoView_FormClosing(System.Object sender, System.Windows.Forms.FormClosingEventArgs e)
        {
            if (!(registryScannerWorkerDone && driverFilesWorkerDone))
            {
                closeDriverInfoViewPending = true;
                driverFilesWorker.CancelAsync();
                registryScannerWorker.CancelAsync();
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Runs on a pool thread, so the scanner may touch controls only through ReportProgress.
        /// The event args are passed on so the scan can see cancellation.
        /// </summary>
        private void driverFilesWorker_DoWork(System.Object sender, System.ComponentModel.DoWorkEventArgs args)
        {
            BackgroundWorker bw = (BackgroundWorker)sender;
            DriverFiles driverFiles = (DriverFiles)args.Argument;
            driverFiles.Scan(bw, args);
        }

        /// <summary>
        /// Runs on the UI thread. A matching report adds a Filename, Version and Full Path row and
        /// refits every column to its contents; a report that isn't a match only shows its path as
        /// current progress.
        /// </summary>
        private void driverFilesWorker_ProgressChanged(System.Object sender, System.ComponentModel.ProgressChangedEventArgs args)
        {
            DriverFilesStatus status = (DriverFilesStatus)args.UserState;
            if (status != null)
            {
                if (status.match)
                {
                    driverFiles.Items.Add(new ListViewItem(new string[] { status.name, status.version, status.path }));
                    foreach (ColumnHeader ch in driverFiles.Columns)
                    {
                        ch.AutoResize(ColumnHeaderAutoResizeStyle.ColumnContent);
                    }
                }
                else
                {
                    driverFilesStatus.Text = status.path;
                }
            }
        }

        /// <summary>
        /// A cancelled scan with no error also shows "Done.", since cancelling does not set Error.
        /// </summary>
        private void driverFilesWorker_RunWorkerCompleted(System.Object sender, System.ComponentModel.RunWorkerCompletedEventArgs args)
        {
            driverFilesWorkerDone = true;
            driverFilesStatus.Text = args.Error == null ? "Done." : args.Error.Message;
            isWorkDone();
            if (closeDriverInfoViewPending)
            {
                // A second close attempt; if the other worker is still running, FormClosing
                // cancels it again and waits.
                Close();
            }
        }

        /// <summary>
        /// Same pattern as the driver-file worker, but the registry scanner's ScanAll does the
        /// work.
        /// </summary>
        private void registryScannerWorker_DoWork(System.Object sender, System.ComponentModel.DoWorkEventArgs args)
        {
            BackgroundWorker bw = (BackgroundWorker)sender;
            RegistryScanner registryScanner = (RegistryScanner)args.Argument;
            registryScanner.ScanAll(bw, args);
        }

        /// <summary>
        /// A match adds a Key and Value row; other reports only update the status label.
        /// </summary>
        private void registryScannerWorker_ProgressChanged(System.Object sender, System.ComponentModel.ProgressChangedEventArgs args)
        {
            RegistryScannerStatus status = (RegistryScannerStatus)args.UserState;
            if (status != null)
            {
                if (status.match)
                {
                    registryEntries.Items.Add(new ListViewItem(new string[] { status.path, status.value }));
                    foreach (ColumnHeader ch in registryEntries.Columns)
                    {
                        ch.AutoResize(ColumnHeaderAutoResizeStyle.ColumnContent);
                    }
                }
                else
                {
                    registryEntriesStatus.Text = status.path;
                }
            }
        }

        /// <summary>
        /// Mirrors the driver-file handler, so whichever worker finishes last makes isWorkDone
        /// succeed.
        /// </summary>
        private void registryScannerWorker_RunWorkerCompleted(System.Object sender, System.ComponentModel.RunWorkerCompletedEventArgs args)
        {
            registryScannerWorkerDone = true;
            registryEntriesStatus.Text = args.Error == null ? "Done." : args.Error.Message;
            isWorkDone();
            if (closeDriverInfoViewPending)
            {
                Close();
            }
        }

        private void buttonSave_Click(System.Object sender, System.EventArgs e)
        {
            saveDriverInformation.ShowDialog();
        }

        /// <summary>
        /// Overwrites the chosen file rather than appending. Each list sits under a bracketed
        /// heading, one row per line, and every cell is followed by a tab, so a Key and Value row
        /// becomes "key\tvalue\t".
        /// </summary>
        private void saveDriverInformation_FileOk(System.Object sender, System.ComponentModel.CancelEventArgs e)
        {
            StreamWriter sw = new StreamWriter(saveDriverInformation.FileName, false);
            StringBuilder builder = new StringBuilder();

            builder.AppendLine("[Driver Files]");
            foreach (ListViewItem lvi in driverFiles.Items)
            {
                foreach (ListViewItem.ListViewSubItem lvsi in lvi.SubItems)
                {
                    builder.Append(lvsi.Text);
                    builder.Append('\t');
                }
                builder.AppendLine();
            }

            builder.AppendLine("[Registry Entries]");
            foreach (ListViewItem lvi in registryEntries.Items)
            {
                foreach (ListViewItem.ListViewSubItem lvsi in lvi.SubItems)
                {
                    builder.Append(lvsi.Text);
                    builder.Append('\t');
                }
                builder.AppendLine();
            }

            try
            {
                sw.Write(builder.ToString());
            }
            finally
            {
                sw.Close();
            }
        }

        /// <summary>
        /// Both lists share one context menu, so the list with focus decides what is copied.
        /// Selected rows use the same tab format as the saved file.
        /// </summary>
        private void copyToolStripMenuItem_Click(Object sender, System.EventArgs args)
        {
            ListView lv = (ListView)this.ActiveControl;
            if (lv != null)
            {
                StringBuilder builder = new StringBuilder();
                foreach (ListViewItem lvi in lv.SelectedItems)
                {
                    foreach (ListViewItem.ListViewSubItem lvsi in lvi.SubItems)
                    {
                        builder.Append(lvsi.Text);
                        builder.Append('\t');
                    }
                    builder.AppendLine();
                }

                // Leaves the clipboard unchanged when nothing is selected.
                if (builder.Length != 0)
                {
                    Clipboard.SetText(builder.ToString());
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The context menu was created with this container, so it is disposed here along with
            // any other registered components.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the controls and sets up both workers to report progress and accept cancellation.
        /// Save starts disabled until isWorkDone enables it. This must run before the constructor
        /// touches any control or worker.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            tabControl1 = new System.Windows.Forms.TabControl();
            tabPage1 = new System.Windows.Forms.TabPage();
            driverFilesStatusBar = new System.Windows.Forms.StatusStrip();
            toolStripStatusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
            driverFilesStatus = new System.Windows.Forms.ToolStripStatusLabel();
            driverFiles = new System.Windows.Forms.ListView();
            filename = new System.Windows.Forms.ColumnHeader();
            version = new System.Windows.Forms.ColumnHeader();
            fullPath = new System.Windows.Forms.ColumnHeader();
            contextMenu = new System.Windows.Forms.ContextMenuStrip(components);
            copyToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            tabPage2 = new System.Windows.Forms.TabPage();
            registryEntriesStatusBar = new System.Windows.Forms.StatusStrip();
            toolStripStatusLabel2 = new System.Windows.Forms.ToolStripStatusLabel();
            registryEntriesStatus = new System.Windows.Forms.ToolStripStatusLabel();
            registryEntries = new System.Windows.Forms.ListView();
            key = new System.Windows.Forms.ColumnHeader();
            value = new System.Windows.Forms.ColumnHeader();
            driverFilesWorker = new System.ComponentModel.BackgroundWorker();
            registryScannerWorker = new System.ComponentModel.BackgroundWorker();
            buttonSave = new System.Windows.Forms.Button();
            saveDriverInformation = new System.Windows.Forms.SaveFileDialog();
            tabControl1.SuspendLayout();
            tabPage1.SuspendLayout();
            driverFilesStatusBar.SuspendLayout();
            contextMenu.SuspendLayout();
            tabPage2.SuspendLayout();
            registryEntriesStatusBar.SuspendLayout();
            SuspendLayout();
            // 
            // tabControl1
            // 
            tabControl1.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            tabControl1.Controls.Add(tabPage1);
            tabControl1.Controls.Add(tabPage2);
            tabControl1.Location = new System.Drawing.Point(12, 12);
            tabControl1.Name = "tabControl1";
            tabControl1.SelectedIndex = 0;
            tabControl1.Size = new System.Drawing.Size(758, 300);
            tabControl1.TabIndex = 0;
            // 
            // tabPage1
            // 
            tabPage1.Controls.Add(driverFilesStatusBar);
            tabPage1.Controls.Add(driverFiles);
            tabPage1.Location = new System.Drawing.Point(4, 25);
            tabPage1.Name = "tabPage1";
            tabPage1.Padding = new System.Windows.Forms.Padding(3);
            tabPage1.Size = new System.Drawing.Size(750, 271);
            tabPage1.TabIndex = 0;
            tabPage1.Text = "Driver Files";
            tabPage1.UseVisualStyleBackColor = true;
            // 
            // driverFilesStatusBar
            // 
            driverFilesStatusBar.Items.AddRange(new ToolStripItem[] {
            toolStripStatusLabel1,
            driverFilesStatus});
            driverFilesStatusBar.LayoutStyle = ToolStripLayoutStyle.Flow;
            driverFilesStatusBar.Location = new System.Drawing.Point(3, 243);
            driverFilesStatusBar.Name = "driverFilesStatusBar";
            driverFilesStatusBar.RenderMode = ToolStripRenderMode.Professional;
            driverFilesStatusBar.Size = new System.Drawing.Size(744, 25);
            driverFilesStatusBar.SizingGrip = false;
            driverFilesStatusBar.TabIndex = 2;
            // 
            // toolStripStatusLabel1
            // 
            toolStripStatusLabel1.Name = "toolStripStatusLabel1";
            toolStripStatusLabel1.Size = new System.Drawing.Size(0, 0);
            // 
            // driverFilesStatus
            // 
            driverFilesStatus.DisplayStyle = ToolStripItemDisplayStyle.Text;
            driverFilesStatus.Name = "driverFilesStatus";
            driverFilesStatus.Size = new System.Drawing.Size(116, 20);
            driverFilesStatus.Text = "driverFilesStatus";
            driverFilesStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // driverFiles
            // 
            driverFiles.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            filename,
            version,
            fullPath});
            driverFiles.ContextMenuStrip = contextMenu;
            driverFiles.Dock = System.Windows.Forms.DockStyle.Fill;
            driverFiles.FullRowSelect = true;
            driverFiles.GridLines = true;
            driverFiles.HideSelection = false;
            driverFiles.Location = new System.Drawing.Point(3, 3);
            driverFiles.Name = "driverFiles";
            driverFiles.ShowGroups = false;
            driverFiles.Size = new System.Drawing.Size(744, 265);
            driverFiles.TabIndex = 1;
            driverFiles.UseCompatibleStateImageBehavior = false;
            driverFiles.View = System.Windows.Forms.View.Details;
            // 
            // filename
            // 
            filename.Text = "Filename";
            // 
            // version
            // 
            version.Text = "Version";
            // 
            // fullPath
            // 
            fullPath.Text = "Full Path";
            // 
            // contextMenu
            // 
            contextMenu.Items.AddRange(new ToolStripItem[] {
            copyToolStripMenuItem});
            contextMenu.Name = "contextMenu";
            contextMenu.Size = new System.Drawing.Size(113, 28);
            // 
            // copyToolStripMenuItem
            // 
            copyToolStripMenuItem.Name = "copyToolStripMenuItem";
            copyToolStripMenuItem.Size = new System.Drawing.Size(112, 24);
            copyToolStripMenuItem.Text = "Copy";
            copyToolStripMenuItem.Click += new System.EventHandler(copyToolStripMenuItem_Click);
            // 
            // tabPage2
            // 
            tabPage2.Controls.Add(registryEntriesStatusBar);
            tabPage2.Controls.Add(registryEntries);
            tabPage2.Location = new System.Drawing.Point(4, 25);
            tabPage2.Name = "tabPage2";
            tabPage2.Padding = new System.Windows.Forms.Padding(3);
            tabPage2.Size = new System.Drawing.Size(750, 271);
            tabPage2.TabIndex = 1;
            tabPage2.Text = "Registry Entries";
            tabPage2.UseVisualStyleBackColor = true;
            // 
            // registryEntriesStatusBar
            // 
            registryEntriesStatusBar.GripStyle = ToolStripGripStyle.Visible;
            registryEntriesStatusBar.Items.AddRange(new ToolStripItem[] {
            toolStripStatusLabel2,
            registryEntriesStatus});
            registryEntriesStatusBar.LayoutStyle = ToolStripLayoutStyle.Flow;
            registryEntriesStatusBar.Location = new System.Drawing.Point(3, 243);
            registryEntriesStatusBar.Name = "registryEntriesStatusBar";
            registryEntriesStatusBar.RenderMode = ToolStripRenderMode.Professional;
            registryEntriesStatusBar.Size = new System.Drawing.Size(744, 25);
            registryEntriesStatusBar.SizingGrip = false;
            registryEntriesStatusBar.TabIndex = 1;
            // 
            // toolStripStatusLabel2
            // 
            toolStripStatusLabel2.Name = "toolStripStatusLabel2";
            toolStripStatusLabel2.Size = new System.Drawing.Size(0, 0);
            // 
            // registryEntriesStatus
            // 
            registryEntriesStatus.DisplayStyle = ToolStripItemDisplayStyle.Text;
            registryEntriesStatus.Name = "registryEntriesStatus";
            registryEntriesStatus.Size = new System.Drawing.Size(142, 20);
            registryEntriesStatus.Spring = true;
            registryEntriesStatus.Text = "registryEntriesStatus";
            registryEntriesStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // registryEntries
            // 
            registryEntries.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            key,
            value});
            registryEntries.ContextMenuStrip = contextMenu;
            registryEntries.Dock = System.Windows.Forms.DockStyle.Fill;
            registryEntries.FullRowSelect = true;
            registryEntries.GridLines = true;
            registryEntries.Location = new System.Drawing.Point(3, 3);
            registryEntries.Name = "registryEntries";
            registryEntries.Size = new System.Drawing.Size(744, 265);
            registryEntries.TabIndex = 0;
            registryEntries.UseCompatibleStateImageBehavior = false;
            registryEntries.View = System.Windows.Forms.View.Details;
            // 
            // key
            // 
            key.Text = "Key";
            // 
            // value
            // 
            value.Text = "Value";
            // 
            // driverFilesWorker
            // 
            driverFilesWorker.WorkerReportsProgress = true;
            driverFilesWorker.WorkerSupportsCancellation = true;
            driverFilesWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(driverFilesWorker_DoWork);
            // 
            // registryScannerWorker
            // 
            registryScannerWorker.WorkerReportsProgress = true;
            registryScannerWorker.WorkerSupportsCancellation = true;
            registryScannerWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(registryScannerWorker_DoWork);
            // 
            // buttonSave
            // 
            buttonSave.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            buttonSave.Enabled = false;
            buttonSave.Location = new System.Drawing.Point(692, 318);
            buttonSave.Name = "buttonSave";
            buttonSave.Size = new System.Drawing.Size(78, 29);
            buttonSave.TabIndex = 1;
            buttonSave.Text = "Save";
            buttonSave.UseVisualStyleBackColor = true;
            buttonSave.Click += new System.EventHandler(buttonSave_Click);
            // 
            // saveDriverInformation
            // 
            saveDriverInformation.DefaultExt = "txt";
            saveDriverInformation.Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*";
            saveDriverInformation.FileOk += new System.ComponentModel.CancelEventHandler(saveDriverInformation_FileOk);
            // 
            // DriverInfoView
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(782, 355);
            Controls.Add(buttonSave);
            Controls.Add(tabControl1);
            Name = "DriverInfoView";
            ShowIcon = false;
            Text = "Driver Information";
            tabControl1.ResumeLayout(false);
            tabPage1.ResumeLayout(false);
            tabPage1.PerformLayout();
            driverFilesStatusBar.ResumeLayout(false);
            driverFilesStatusBar.PerformLayout();
            contextMenu.ResumeLayout(false);
            tabPage2.ResumeLayout(false);
            tabPage2.PerformLayout();
            registryEntriesStatusBar.ResumeLayout(false);
            registryEntriesStatusBar.PerformLayout();
            ResumeLayout(false);
        }
    }
}
