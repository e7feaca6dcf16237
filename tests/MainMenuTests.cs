/*
 * Exercises the real mainMenu window end to end by setting its controls and clicking its buttons.
 * Each test gets a freshly shown form and its own temporary directory, which the constructor
 * creates and Dispose closes and deletes. Tests find controls by name, and Merge is the shared
 * path. It loads input paths into the file list, sets the output path and clicks merge. It then
 * pumps messages while the merge button stays disabled, for up to 30 seconds, and then reads the
 * output file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ADIFMerge.Tests
{
    // Drives the real window under Xvfb through its controls, as a user would.
    public class MainMenuTests : IDisposable
    {
        static readonly string NL = Environment.NewLine;
        readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        readonly mainMenu form = new mainMenu();

        public MainMenuTests()
        {
            Directory.CreateDirectory(dir);
            // Installs a Windows Forms context on the test thread, so work the form posts through
            // the current context runs here when DoEvents pumps messages.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            form.Show();
        }

        public void Dispose()
        {
            form.Close();
            // Recursive delete removes the inputs, out.adi and any log written during the test.
            Directory.Delete(dir, true);
        }

        T Get<T>(string name) where T : Control
        {
            // The string indexer matches a direct child's Name and yields null when none matches,
            // so a renamed control fails at first use.
            return (T)form.Controls[name];
        }

        string Input(string name, string text)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        string Merge(params string[] inputs)
        {
            string output = Path.Combine(dir, "out.adi");
            Get<ListBox>("fileList").Items.AddRange(inputs);
            Get<TextBox>("textBox_Output").Text = output;
            Button merge = Get<Button>("button_Merge");
            merge.PerformClick();
            Stopwatch wait = Stopwatch.StartNew();
            // If the button is never disabled, the loop is skipped; if it stays disabled past 30
            // seconds, the assertion below fails instead of hanging.
            while (!merge.Enabled && wait.Elapsed.TotalSeconds < 30)
            {
                Application.DoEvents();
            }
            Assert.True(merge.Enabled);
            return File.ReadAllText(output);
        }

        [Fact]
        public void WindowShowsTitleAndIcon()
        {
            Assert.Equal("ADIFMerge", form.Text);
            Assert.Equal(16, form.Icon.Width);
        }

        [Fact]
        public void DeleteRemovesSelectedEntriesAndClearAllEmptiesList()
        {
            ListBox list = Get<ListBox>("fileList");
            list.Items.AddRange(new object[] { "a.adi", "b.adi", "c.adi", "d.adi" });
            list.SetSelected(0, true);
            list.SetSelected(2, true);
            Get<Button>("button_Delete").PerformClick();
            // Entries 0 and 2 were both selected, so one click must remove every selected entry,
            // leaving b and d.
            Assert.Equal(new object[] { "b.adi", "d.adi" }, list.Items.Cast<object>());
            Get<Button>("button_Clear").PerformClick();
            Assert.Empty(list.Items);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void MergeWritesRecordsOfAllFilesInChosenForm(bool singleLine)
        {
            // Header text precedes EOH, fields are separated by spaces and line breaks, and the
            // second file carries type indicators and a break before EOR.
            string first = Input("1.adi", "Log one\n<ADIF_VER:5>3.1.0 <EOH>\n<CALL:4>K1AB <BAND:3>20m <EOR>\n<CALL:4>W2CD<EOR>\n");
            string second = Input("2.adi", "Log two <EOH> <CALL:5:S>G3XYZ <QSO_DATE:8:D>20260101\n<EOR>");
            Get<RadioButton>(singleLine ? "radioButton_SingleLine" : "radioButton_MultiLine").Checked = true;

            // Single-line writes each record's fields back to back followed by one newline;
            // multi-line puts each field and EOR on its own line, then a blank line.
            string expected = singleLine
                ? "<CALL:4>K1AB<BAND:3>20m<EOR>" + NL + "<CALL:4>W2CD<EOR>" + NL + "<CALL:5:S>G3XYZ<QSO_DATE:8:D>20260101<EOR>" + NL
                : "<CALL:4>K1AB" + NL + "<BAND:3>20m" + NL + "<EOR>" + NL + NL + "<CALL:4>W2CD" + NL + "<EOR>" + NL + NL
                  + "<CALL:5:S>G3XYZ" + NL + "<QSO_DATE:8:D>20260101" + NL + "<EOR>" + NL + NL;
            Assert.Equal("ADIF file merged by ADIFMerge" + NL + "<EOH>" + NL + expected, Merge(first, second));
            Assert.Equal(100, Get<ProgressBar>("progressBar_Process").Value);
        }

        [Fact]
        public void MergeKeepsValuesWholeInFilesWithoutHeaderOrWithLowerCaseTags()
        {
            // The COMMENT value a<b\nc>d is exactly 7 characters, so its brackets and newline must
            // be taken as data. The file has no EOH, so it is all records.
            string noHeader = Input("1.adi", "<CALL:4>K1AB<COMMENT:7>a<b\nc>d<EOR>");
            // Output keeps the lower-case field tag but writes EOR in upper case, and drops the
            // trailing CALL that has no EOR.
            string lowerCase = Input("2.adi", "<adif_ver:5>3.1.0<eoh><call:4>W2CD<eor><call:4>N3EF");
            Get<RadioButton>("radioButton_SingleLine").Checked = true;

            Assert.Equal("ADIF file merged by ADIFMerge" + NL + "<EOH>" + NL
                + "<CALL:4>K1AB<COMMENT:7>a<b\nc>d<EOR>" + NL + "<call:4>W2CD<EOR>" + NL, Merge(noHeader, lowerCase));
        }

        [Fact]
        public void DiagnosticLogIsWrittenWithCountsOnlyWhenChecked()
        {
            string first = Input("1.adi", "<EOH><CALL:4>K1AB<EOR><CALL:4>W2CD<EOR>");
            string second = Input("2.adi", "<EOH><CALL:4>G3XY<EOR>");
            string logPath = Path.Combine(dir, "merge.log");
            Get<TextBox>("textBox_Log").Text = logPath;

            Merge(first, second);
            Assert.False(File.Exists(logPath));

            Get<CheckBox>("checkBox_Diag").Checked = true;
            Assert.True(Get<Button>("button_LogBrowse").Visible);
            // Clearing the list first matters because Merge appends, which would otherwise merge
            // four files.
            Get<Button>("button_Clear").PerformClick();
            Merge(first, second);
            string log = File.ReadAllText(logPath);
            Assert.Contains(first + ": 2 records", log);
            Assert.Contains(second + ": 1 records", log);
            Assert.Contains("Files: 2", log);
            Assert.Contains("Records: 3", log);
            Assert.Contains("Output: " + Path.Combine(dir, "out.adi"), log);
        }

        [Fact]
        public void UnreadableInputEndsMergeWithAMessageAndMergeComesBackOn()
        {
            // Mono's message box is a form that keeps its text in msgbox_text.
            string message = null;
            // This timer ticks on the test thread while Merge pumps DoEvents, and it closes every
            // window other than the main form.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(open => open != form).ToList())
                {
                    message = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                    box.Close();
                }
            };
            timer.Start();
            Merge(Path.Combine(dir, "missing.adi"));
            timer.Stop();
            Assert.StartsWith("Merge failed: ", message);
            Assert.Contains("missing.adi", message);
        }
    }
}
