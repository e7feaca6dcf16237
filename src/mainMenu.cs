/*
 * Collects ADIF log file paths in a Windows Forms window and merges their records into one output
 * file on a background worker. The Add, Delete and Clear buttons edit the list box, and the Browse
 * buttons fill the output and log path boxes through one shared open-file dialog. Merge disables
 * the list buttons and starts the worker. Its DoWork copies the list into an array for
 * processFiles, which writes the header, calls copyRecords once per input and reports percent
 * progress. The completion handler turns the buttons back on and shows any error.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.ComponentModel;
using System.Drawing;

namespace ADIFMerge
{
    public partial class mainMenu : Form
    {
        private System.Windows.Forms.Button button_Browse;
        /// <summary>
        /// Shared by Add and both Browse buttons. CheckFileExists is false so a not-yet-existing
        /// output or log name can be chosen, and Multiselect serves Add.
        /// </summary>
        private System.Windows.Forms.OpenFileDialog openFileDialog;
        private System.Windows.Forms.Label labelHeader;
        private System.Windows.Forms.ListBox fileList;
        private System.Windows.Forms.Button button_Delete;
        private System.Windows.Forms.Button button_Merge;
        private System.Windows.Forms.TextBox textBox_Output;
        private System.Windows.Forms.Label label_Output;
        private System.Windows.Forms.Button button_Output;
        private System.ComponentModel.BackgroundWorker backgroundWorker_Process;
        private System.Windows.Forms.Button button_Clear;
        private System.Windows.Forms.RadioButton radioButton_MultiLine;
        private System.Windows.Forms.RadioButton radioButton_SingleLine;
        private System.Windows.Forms.ProgressBar progressBar_Process;
        private System.Windows.Forms.CheckBox checkBox_Diag;
        private System.Windows.Forms.Button button_LogBrowse;
        private System.Windows.Forms.TextBox textBox_Log;
        private System.ComponentModel.Container components;

        public mainMenu()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(mainMenu));
            this.button_Browse = new System.Windows.Forms.Button();
            this.openFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.labelHeader = new System.Windows.Forms.Label();
            this.fileList = new System.Windows.Forms.ListBox();
            this.button_Delete = new System.Windows.Forms.Button();
            this.button_Merge = new System.Windows.Forms.Button();
            this.textBox_Output = new System.Windows.Forms.TextBox();
            this.label_Output = new System.Windows.Forms.Label();
            this.button_Output = new System.Windows.Forms.Button();
            this.backgroundWorker_Process = new System.ComponentModel.BackgroundWorker();
            this.button_Clear = new System.Windows.Forms.Button();
            this.radioButton_MultiLine = new System.Windows.Forms.RadioButton();
            this.radioButton_SingleLine = new System.Windows.Forms.RadioButton();
            this.progressBar_Process = new System.Windows.Forms.ProgressBar();
            this.checkBox_Diag = new System.Windows.Forms.CheckBox();
            this.button_LogBrowse = new System.Windows.Forms.Button();
            this.textBox_Log = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // button_Browse
            // 
            this.button_Browse.Location = new System.Drawing.Point(9, 25);
            this.button_Browse.Name = "button_Browse";
            this.button_Browse.Size = new System.Drawing.Size(75, 23);
            this.button_Browse.TabIndex = 0;
            this.button_Browse.Text = "Add";
            this.button_Browse.UseVisualStyleBackColor = true;
            this.button_Browse.Click += new System.EventHandler(this.button_Browse_Click);
            // 
            // openFileDialog
            // 
            this.openFileDialog.CheckFileExists = false;
            this.openFileDialog.CheckPathExists = false;
            this.openFileDialog.DefaultExt = "adi";
            this.openFileDialog.FileName = ".txt";
            this.openFileDialog.Multiselect = true;
            // 
            // labelHeader
            // 
            this.labelHeader.AutoSize = true;
            this.labelHeader.Location = new System.Drawing.Point(12, 9);
            this.labelHeader.Name = "labelHeader";
            this.labelHeader.Size = new System.Drawing.Size(72, 13);
            this.labelHeader.TabIndex = 1;
            this.labelHeader.Text = "Files to merge";
            // 
            // fileList
            // 
            this.fileList.FormattingEnabled = true;
            this.fileList.Location = new System.Drawing.Point(90, 9);
            this.fileList.Name = "fileList";
            this.fileList.SelectionMode = System.Windows.Forms.SelectionMode.MultiExtended;
            this.fileList.Size = new System.Drawing.Size(587, 95);
            this.fileList.TabIndex = 2;
            // 
            // button_Delete
            // 
            this.button_Delete.Location = new System.Drawing.Point(9, 54);
            this.button_Delete.Name = "button_Delete";
            this.button_Delete.Size = new System.Drawing.Size(75, 23);
            this.button_Delete.TabIndex = 3;
            this.button_Delete.Text = "Delete";
            this.button_Delete.UseVisualStyleBackColor = true;
            this.button_Delete.Click += new System.EventHandler(this.button_Delete_Click);
            // 
            // button_Merge
            // 
            this.button_Merge.Location = new System.Drawing.Point(306, 221);
            this.button_Merge.Name = "button_Merge";
            this.button_Merge.Size = new System.Drawing.Size(75, 23);
            this.button_Merge.TabIndex = 4;
            this.button_Merge.Text = "Merge";
            this.button_Merge.UseVisualStyleBackColor = true;
            this.button_Merge.Click += new System.EventHandler(this.button_Merge_Click);
            // 
            // textBox_Output
            // 
            this.textBox_Output.Location = new System.Drawing.Point(90, 171);
            this.textBox_Output.Name = "textBox_Output";
            this.textBox_Output.ReadOnly = true;
            this.textBox_Output.Size = new System.Drawing.Size(587, 20);
            this.textBox_Output.TabIndex = 5;
            // 
            // label_Output
            // 
            this.label_Output.AutoSize = true;
            this.label_Output.Location = new System.Drawing.Point(12, 154);
            this.label_Output.Name = "label_Output";
            this.label_Output.Size = new System.Drawing.Size(58, 13);
            this.label_Output.TabIndex = 6;
            this.label_Output.Text = "Output File";
            // 
            // button_Output
            // 
            this.button_Output.Location = new System.Drawing.Point(9, 170);
            this.button_Output.Name = "button_Output";
            this.button_Output.Size = new System.Drawing.Size(75, 23);
            this.button_Output.TabIndex = 7;
            this.button_Output.Text = "Browse";
            this.button_Output.UseVisualStyleBackColor = true;
            this.button_Output.Click += new System.EventHandler(this.button_Output_Click);
            // 
            // backgroundWorker_Process
            // 
            this.backgroundWorker_Process.WorkerReportsProgress = true;
            this.backgroundWorker_Process.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker_Process_DoWork);
            this.backgroundWorker_Process.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.backgroundWorker_Process_ProgressChanged);
            this.backgroundWorker_Process.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorker_Process_RunWorkerCompleted);
            // 
            // button_Clear
            // 
            this.button_Clear.Location = new System.Drawing.Point(9, 83);
            this.button_Clear.Name = "button_Clear";
            this.button_Clear.Size = new System.Drawing.Size(75, 23);
            this.button_Clear.TabIndex = 8;
            this.button_Clear.Text = "Clear All";
            this.button_Clear.UseVisualStyleBackColor = true;
            this.button_Clear.Click += new System.EventHandler(this.button_Clear_Click);
            // 
            // radioButton_MultiLine
            // 
            this.radioButton_MultiLine.AutoSize = true;
            this.radioButton_MultiLine.Checked = true;
            this.radioButton_MultiLine.Location = new System.Drawing.Point(9, 199);
            this.radioButton_MultiLine.Name = "radioButton_MultiLine";
            this.radioButton_MultiLine.Size = new System.Drawing.Size(106, 17);
            this.radioButton_MultiLine.TabIndex = 10;
            this.radioButton_MultiLine.TabStop = true;
            this.radioButton_MultiLine.Text = "Multiline Records";
            this.radioButton_MultiLine.UseVisualStyleBackColor = true;
            // 
            // radioButton_SingleLine
            // 
            this.radioButton_SingleLine.AutoSize = true;
            this.radioButton_SingleLine.Location = new System.Drawing.Point(9, 221);
            this.radioButton_SingleLine.Name = "radioButton_SingleLine";
            this.radioButton_SingleLine.Size = new System.Drawing.Size(120, 17);
            this.radioButton_SingleLine.TabIndex = 11;
            this.radioButton_SingleLine.Text = "Single Line Records";
            this.radioButton_SingleLine.UseVisualStyleBackColor = true;
            // 
            // progressBar_Process
            // 
            this.progressBar_Process.Location = new System.Drawing.Point(387, 221);
            this.progressBar_Process.Name = "progressBar_Process";
            this.progressBar_Process.Size = new System.Drawing.Size(290, 23);
            this.progressBar_Process.TabIndex = 12;
            // 
            // checkBox_Diag
            // 
            this.checkBox_Diag.AutoSize = true;
            this.checkBox_Diag.Location = new System.Drawing.Point(306, 197);
            this.checkBox_Diag.Name = "checkBox_Diag";
            this.checkBox_Diag.Size = new System.Drawing.Size(118, 17);
            this.checkBox_Diag.TabIndex = 13;
            this.checkBox_Diag.Text = "Log Diagnostic Info";
            this.checkBox_Diag.UseVisualStyleBackColor = true;
            this.checkBox_Diag.CheckedChanged += new System.EventHandler(this.checkBox_Diag_CheckedChanged);
            // 
            // button_LogBrowse
            // 
            this.button_LogBrowse.Enabled = false;
            this.button_LogBrowse.Location = new System.Drawing.Point(425, 195);
            this.button_LogBrowse.Name = "button_LogBrowse";
            this.button_LogBrowse.Size = new System.Drawing.Size(75, 23);
            this.button_LogBrowse.TabIndex = 14;
            this.button_LogBrowse.Text = "Browse";
            this.button_LogBrowse.UseVisualStyleBackColor = true;
            this.button_LogBrowse.Visible = false;
            this.button_LogBrowse.Click += new System.EventHandler(this.button_LogBrowse_Click);
            // 
            // textBox_Log
            // 
            this.textBox_Log.Enabled = false;
            this.textBox_Log.Location = new System.Drawing.Point(506, 196);
            this.textBox_Log.Name = "textBox_Log";
            this.textBox_Log.ReadOnly = true;
            this.textBox_Log.Size = new System.Drawing.Size(171, 20);
            this.textBox_Log.TabIndex = 15;
            this.textBox_Log.Visible = false;
            // 
            // mainMenu
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(692, 258);
            this.Controls.Add(this.textBox_Log);
            this.Controls.Add(this.button_LogBrowse);
            this.Controls.Add(this.checkBox_Diag);
            this.Controls.Add(this.progressBar_Process);
            this.Controls.Add(this.radioButton_SingleLine);
            this.Controls.Add(this.radioButton_MultiLine);
            this.Controls.Add(this.button_Clear);
            this.Controls.Add(this.button_Output);
            this.Controls.Add(this.label_Output);
            this.Controls.Add(this.textBox_Output);
            this.Controls.Add(this.button_Merge);
            this.Controls.Add(this.button_Delete);
            this.Controls.Add(this.fileList);
            this.Controls.Add(this.labelHeader);
            this.Controls.Add(this.button_Browse);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "mainMenu";
            this.Text = "ADIFMerge";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Each chosen path is appended as it stands, so picking the same file twice lists it twice
        /// and it is merged twice.
        /// </summary>
        private void button_Browse_Click(object sender, EventArgs e)
        {
            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                foreach (string file in openFileDialog.FileNames)
                {
                    fileList.Items.Add(file);
                }
            }

        }

        private void button_Delete_Click(object sender, EventArgs e)
        {
            // Goes from the last selected index to the first so each removal leaves the lower
            // indices still to be removed unchanged. For example, with 1 and 3 selected, removing
            // 3 first keeps 1 pointing at the same item.
            for (int x = fileList.SelectedIndices.Count - 1; x >= 0; x--)
            {
                fileList.Items.RemoveAt(fileList.SelectedIndices[x]);
            }
        }

        private void button_Clear_Click(object sender, EventArgs e)
        {
            fileList.Items.Clear();
        }

        private void button_Output_Click(object sender, EventArgs e)
        {
            // With several files picked in the shared dialog, FileName is only the first of them.
            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                textBox_Output.Text = openFileDialog.FileName;
            }
        }

        private void button_Merge_Click(object sender, EventArgs e)
        {
            // An exact string match against list entries, compared as written.
            if (fileList.Items.Contains(textBox_Output.Text))
            {
                System.Windows.Forms.MessageBox.Show("Output file cannot be included in the input file list");
            }
            else
            {
                // RunWorkerAsync throws if the worker is already busy, and the worker reads the
                // list, so Merge and the list buttons stay disabled until RunWorkerCompleted turns
                // them back on.
                button_Merge.Enabled = false;
                button_Browse.Enabled = false;
                button_Delete.Enabled = false;
                button_Clear.Enabled = false;
                backgroundWorker_Process.RunWorkerAsync(1);
            }
        }

        private void backgroundWorker_Process_DoWork(object sender, DoWorkEventArgs e)
        {
            // The list entries are copied into a plain string array before any file is touched.
            string[] fileNames = new string[fileList.Items.Count];

            for (int x = 0; x < fileList.Items.Count; x++)
            {
                fileNames[x] = fileList.Items[x].ToString();
            }

            processFiles(fileNames);
        }

        private void processFiles(string[] fileNames)
        {
            // Every record of every input file, in list order, goes under one header of our own;
            // the inputs' own headers are dropped.
            DateTime started = DateTime.Now;
            int totalRecords = 0;

            // The log writer exists only when diagnostics are on, and a null resource in using is
            // allowed. Both files are overwritten. Any exception from opening, reading or parsing
            // leaves DoWork and arrives in RunWorkerCompleted as e.Error.
            using (StreamWriter log = checkBox_Diag.Checked ? new StreamWriter(textBox_Log.Text, false) : null)
            using (StreamWriter output = new StreamWriter(textBox_Output.Text, false))
            {
                if (log != null)
                {
                    log.WriteLine("Merge run " + started.ToString());
                }

                // Text before <EOH> is free-form header, so this line only labels the file.
                output.WriteLine("ADIF file merged by ADIFMerge");
                output.WriteLine("<EOH>");

                for (int x = 0; x < fileNames.Length; x++)
                {
                    // Each input is read whole into memory before its records are copied.
                    int records = copyRecords(File.ReadAllText(fileNames[x]), output);
                    totalRecords += records;

                    if (log != null)
                    {
                        log.WriteLine(fileNames[x] + ": " + records + " records");
                    }

                    // Progress counts files, not records. With three files, integer division gives
                    // 33, 66, then 100. An empty list never enters the loop, so nothing divides by
                    // zero.
                    backgroundWorker_Process.ReportProgress((x + 1) * 100 / fileNames.Length);
                }

                if (log != null)
                {
                    log.WriteLine("Files: " + fileNames.Length);
                    log.WriteLine("Records: " + totalRecords);
                    log.WriteLine("Output: " + textBox_Output.Text);
                    log.WriteLine("Time taken: " + (DateTime.Now - started).ToString());
                }
            }
        }

        private int copyRecords(string text, StreamWriter output)
        {
            // A field is <NAME:LENGTH> or <NAME:LENGTH:TYPE> followed by exactly LENGTH characters,
            // so its value may hold '<' or a line break. Only fields before an <EOR> make a record.
            string separator = radioButton_MultiLine.Checked ? Environment.NewLine : "";
            // Multiline mode puts each field on its own line and a blank line after each record.
            // Single-line mode writes the whole record on one line.
            string record = "";
            int records = 0;
            int pos = text.IndexOf("<EOH>", StringComparison.OrdinalIgnoreCase);
            // Scanning starts just past the 5-character <EOH>, so <EOH> at index 40 gives 45. A
            // file with no header is scanned from its start.
            pos = (pos < 0) ? 0 : pos + 5;

            while ((pos = text.IndexOf('<', pos)) >= 0)
            {
                int close = text.IndexOf('>', pos);
                if (close < 0)
                {
                    break;
                }

                string tag = text.Substring(pos, close + 1 - pos);
                // Splitting "<CALL:5>" gives ["CALL", "5"], and a typed tag adds a third part. The
                // tag itself is copied with its original spelling.
                string[] parts = tag.Trim('<', '>').Split(':');
                pos = close + 1;

                // Tags without a length other than EOR, such as a stray <EOH>, are skipped and not
                // copied.
                if (parts.Length > 1)
                {
                    // A non-numeric length throws FormatException, and a length running past the
                    // end of the text makes Substring throw. Either one ends the whole merge.
                    int length = int.Parse(parts[1]);
                    record += tag + text.Substring(pos, length) + separator;
                    // Jumping over the value keeps a '<' inside it from being read as a tag.
                    pos += length;
                }
                else if (parts[0].Equals("EOR", StringComparison.OrdinalIgnoreCase))
                {
                    output.WriteLine(record + "<EOR>");
                    // In multiline mode this adds the blank line between records.
                    output.Write(separator);
                    record = "";
                    records++;
                }
            }

            return records;
        }

        /// <summary>
        /// Runs on the UI thread after DoWork ends, whether it succeeded or failed, so the buttons
        /// come back either way.
        /// </summary>
        private void backgroundWorker_Process_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            button_Merge.Enabled = true;
            button_Browse.Enabled = true;
            button_Delete.Enabled = true;
            button_Clear.Enabled = true;

            if (e.Error != null)
            {
                System.Windows.Forms.MessageBox.Show("Merge failed: " + e.Error.Message);
            }
        }     

        private void backgroundWorker_Process_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // The bar's default 0–100 range matches the percentages processFiles reports.
            progressBar_Process.Value = e.ProgressPercentage;
        }

        private void checkBox_Diag_CheckedChanged(object sender, EventArgs e)
        {
            // The log path controls appear only with diagnostics on. The box is read-only, so its
            // path comes only from its Browse button.
            if (checkBox_Diag.Checked == true)
            {
                button_LogBrowse.Enabled = true;
                button_LogBrowse.Visible = true;
                textBox_Log.Enabled = true;
                textBox_Log.Visible = true;
            }
            else
            {
                button_LogBrowse.Enabled = false;
                button_LogBrowse.Visible = false;
                textBox_Log.Enabled = false;
                textBox_Log.Visible = false;
            }
        }

        private void button_LogBrowse_Click(object sender, EventArgs e)
        {
            // Uses the same shared dialog, so the previous choice stays preselected.
            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                textBox_Log.Text = openFileDialog.FileName;
            }
        }
    }
}
