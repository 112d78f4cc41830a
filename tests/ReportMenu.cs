/*
 * Drives the report window on the test thread. Window opens a MainForm, reaches its private tab
 * control and menu strip by reflection, and pumps the message loop while polling for a condition.
 * Modals answers each modal dialog the window opens with the next scripted step. Each ReportMenu
 * test writes a document with Docs, opens it, clicks menu entries by their position, then checks
 * the report's document settings, its data space or the files the menu job wrote. A Modals must
 * exist before the click that opens a dialog and be disposed after it, because disposal stops its
 * timer and rethrows the first failure of a step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DomData.Controls;
using Xunit;
using Timer = System.Windows.Forms.Timer;

namespace ReportingPlus.Tests
{
    /// <summary>
    /// The report window as `ReportingPlus.exe file …` shows it, and its menus.
    /// </summary>
    static class Window
    {
        /// <summary>
        /// mainTab and mainMenu are non-public instance fields of MainForm, so the GetField lookups
        /// below need exactly these flags or they return null.
        /// </summary>
        const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>The window shown with its reports loaded; a message box on the way is closed.</summary>
        internal static MainForm Open(params string[] files)
        {
            var form = new MainForm(files);
            form.Show();
            // A tab counts as loaded once its ThreadedControl no longer reports IsActive. A Modals
            // with no steps closes any message box raised meanwhile, so the wait is not stuck
            // behind a modal loop.
            using (new Modals())
                Wait(() => Tabs(form).Tabs.Cast<TabPageItem>().All(tab => !((ThreadedControl)tab.Page).IsActive));
            return form;
        }

        internal static TabPageControl Tabs(MainForm form)
        {
            // Reads the private tab control, whose Tabs hold one page per opened document.
            return (TabPageControl)typeof(MainForm).GetField("mainTab", Any).GetValue(form);
        }

        internal static ThreadedControl Report(MainForm form, int index = 0)
        {
            // The page of a tab is the ThreadedControl that holds that report's document and data.
            return (ThreadedControl)Tabs(form).Tabs[index].Page;
        }

        /// <summary>An entry of the File (0) or Help (1) menu.</summary>
        internal static ToolStripMenuItem Item(MainForm form, int menu, int index)
        {
            // Items[menu] is the top-level menu and DropDownItems[index] its entry, so Item(form,
            // 0, 6) is the seventh File entry; an entry that is not a ToolStripMenuItem at that
            // position makes the cast throw.
            var strip = (MenuStrip)typeof(MainForm).GetField("mainMenu", Any).GetValue(form);
            return (ToolStripMenuItem)((ToolStripMenuItem)strip.Items[menu]).DropDownItems[index];
        }

        internal static void Wait(Func<bool> done)
        {
            // Gives up without failing after 30 seconds, leaving the caller's next assertion to
            // report it. Each pass pumps pending messages with DoEvents so the form, its timers
            // and Modals keep running on this thread, then sleeps 20 ms, so there are at most
            // about 1500 polls.
            DateTime end = DateTime.Now.AddSeconds(30);
            while (!done() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>Types the file into a file dialog and presses its Save or Open button.</summary>
        internal static void Choose(Form dialog, string file)
        {
            // The file name box is the first control whose type is exactly ComboBox, not a derived
            // type, and whose style allows typing; setting its Text and then clicking AcceptButton
            // submits that name.
            dialog.Controls.OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = file;
            dialog.AcceptButton.PerformClick();
        }
    }

    /// <summary>
    /// Until disposed, each modal form that opens gets the next step, run in its own loop; a form left
    /// open by its step, or beyond the steps (a message box), is closed, so a fault fails, not hangs.
    /// </summary>
    sealed class Modals : IDisposable
    {
        /// <summary>
        /// A Windows Forms timer, so Tick runs on the UI thread every 100 ms, also while a modal
        /// dialog runs its own loop.
        /// </summary>
        private readonly Timer timer = new Timer { Interval = 100 };
        /// <summary>
        /// Only the first exception from any step is kept; later ones are dropped.
        /// </summary>
        private Exception error;

        internal Modals(params Action<Form>[] steps)
        {
            // started holds the forms already given a step, done those whose step has returned,
            // and next is the index of the first unused step.
            var started = new HashSet<Form>();
            var done = new HashSet<Form>();
            int next = 0;
            timer.Tick += delegate
            {
                // Takes a snapshot of the visible modal forms so that closing forms does not
                // change the collection being walked.
                foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Visible && f.Modal).ToArray())
                {
                    // A form is closed when its step has returned but left it open, or when it is
                    // new and every step is used; with two steps, the third modal form is closed
                    // on the next tick. A form whose step is still running is neither closed nor
                    // started again.
                    if (done.Contains(form) || (!started.Contains(form) && next >= steps.Length))
                        form.Close();
                    else if (started.Add(form))
                    {
                        // BeginInvoke queues the step so it runs after this Tick returns, inside
                        // the dialog's own message loop; a further dialog the step opens is then
                        // served by later ticks.
                        Action<Form> step = steps[next++];
                        form.BeginInvoke((MethodInvoker)delegate
                        {
                            try
                            {
                                step(form);
                            }
                            catch (Exception e)
                            {
                                error = error ?? e;
                            }
                            // Marked done even after a failure, so the next tick closes the form
                            // and the test reaches Dispose.
                            done.Add(form);
                        });
                    }
                }
            };
            timer.Start();
        }

        public void Dispose()
        {
            // Stopping the timer first means no form is served or closed after disposal; a stored
            // step error then surfaces as a test failure.
            timer.Dispose();
            if (error != null)
                throw new Exception("A dialog step failed", error);
        }
    }

    /// <summary>
    /// The report window's File and Help menu jobs, run through the window's own menu items and keys.
    /// </summary>
    public class ReportMenu
    {
        [Fact]
        public void TemplatesAreListedAndAChosenOneIsRenderedWithTheGroupingAndTotals()
        {
            // Templates go into RDLTemplates under the test folder: a.rdl carries a Description
            // and b.rdl has none.
            string folder = Run.NewFolder(), templates = Path.Combine(folder, "RDLTemplates");
            Directory.CreateDirectory(templates);
            string plain = Path.Combine(templates, "a.rdl"), other = Path.Combine(templates, "b.rdl");
            File.WriteAllText(plain, "<Report xmlns=\"http://schemas.microsoft.com/sqlserver/reporting/2008/01/reportdefinition\"><Description>Plain layout</Description></Report>");
            File.WriteAllText(other, "<Report />");
            string doc = Docs.Write(folder, "Fruit", "T-menu");
            // Inserting RdlTemplatePath after DocumentType makes b.rdl the document's current
            // template.
            File.WriteAllText(doc, File.ReadAllText(doc).Replace("DocumentType=\"10\"", "DocumentType=\"10\" RdlTemplatePath=\"" + other + "\""));
            // The window adds the setting's template folder, .\RDLTemplates.
            Environment.CurrentDirectory = folder;
            using (MainForm form = Window.Open(doc))
            {
                ToolStripMenuItem menu = Window.Item(form, 0, 0);
                ((ToolStripMenuItem)menu.OwnerItem).ShowDropDown();
                menu.ShowDropDown();
                ToolStripItem[] items = menu.DropDownItems.Cast<ToolStripItem>().ToArray();
                ((ToolStripMenuItem)menu.OwnerItem).HideDropDown();
                // A template is listed by its Description, or by its file name without extension
                // when it has none; the current one, b, is bold.
                Assert.Equal(new[] { "b", "Plain layout" }, items.Select(i => i.Text));
                Assert.True(items[0].Font.Bold);
                Assert.False(items[1].Font.Bold);
                // Chooses a.rdl, then clicks two entries by position, the fourth under File entry
                // 1 and the second under File entry 2, whose effects the asserts read as
                // VisualForm 4 and Summary 1.
                items[1].PerformClick();
                Window.Item(form, 0, 1).DropDownItems[3].PerformClick();
                Window.Item(form, 0, 2).DropDownItems[1].PerformClick();
                ThreadedControl report = Window.Report(form);
                // The stored template path is the full path of a.rdl, and the rendered controls
                // show its Description text.
                Assert.Equal(Path.GetFullPath(plain), report.Document.RdlTemplatePath);
                Assert.Equal(4, report.Document.VisualForm);
                Assert.Equal(1, report.Document.Summary);
                Assert.Contains(Texts(report), t => t.Contains("Plain layout"));
            }
        }

        /// <summary>
        /// Depth-first, parent before children: the control's own text followed by the text of
        /// every descendant.
        /// </summary>
        private static IEnumerable<string> Texts(Control control)
        {
            return new[] { control.Text }.Concat(control.Controls.Cast<Control>().SelectMany(Texts));
        }

        [Fact]
        public void GenerateAsPdfWritesTheSameDataInTheChosenType()
        {
            // The PDF is expected in the temp folder under the report's name; deleting it first
            // keeps an older file from passing the check.
            string pdf = Path.Combine(Path.GetTempPath(), "Generated.pdf");
            File.Delete(pdf);
            using (MainForm form = Window.Open(Docs.Write(Run.NewFolder(), "Generated", "T-menu")))
            using (new Modals())
            {
                // The fourth sub-entry of File entry 4 adds a second tab for the generated output;
                // the surrounding Modals closes any message box this raises.
                Window.Item(form, 0, 4).DropDownItems[3].PerformClick();
                Assert.Equal(2, Window.Tabs(form).Tabs.Count);
                // The written file is handed to the system and its tab closed.
                Window.Wait(() => Window.Tabs(form).Tabs.Count == 1);
                // %PDF is the signature every PDF file starts with; the report that stays open
                // keeps DoumentType 10, the value the written document carries.
                Assert.StartsWith("%PDF", File.ReadAllText(pdf));
                Assert.Equal(10, Window.Report(form).Document.DoumentType);
            }
        }

        [Fact]
        public void SavedReportOpensWithItsDataAndWithoutSources()
        {
            string folder = Run.NewFolder(), saved = Path.Combine(folder, "saved.i3egl");
            using (MainForm form = Window.Open(Docs.Write(folder, "Fruit", "T-menu")))
            {
                // Entry 6 opens a file dialog into which the step types saved.i3egl; the saved
                // file must hold no Source elements.
                using (new Modals(dialog => Window.Choose(dialog, saved)))
                    Window.Item(form, 0, 6).PerformClick();
                Assert.DoesNotContain("<Source ", File.ReadAllText(saved));
                // Entry 7 opens the same file through a dialog and adds a second tab, index 1,
                // which is awaited until its processing ends.
                using (new Modals(dialog => Window.Choose(dialog, saved)))
                    Window.Item(form, 0, 7).PerformClick();
                Window.Wait(() => !Window.Report(form, 1).IsActive);
                // No error trace and the same product column as the source data show that the data
                // travelled inside the saved file.
                Assert.Null(Window.Report(form, 1).ProcessingErrorTrace(true));
                Assert.Equal(new[] { "Apples", "Pears", "Plums" }, Window.Report(form, 1).CloneDataSpace().Measures[0].Columns[1].stringData);
            }
        }

        [Fact]
        public void AnonymisingReplacesTheCaptionsOfTheChosenDimension()
        {
            string file = Docs.Write(Run.NewFolder(), "Fruit", "T-menu");
            // Inserts a Region dimension space before the measure space, with two inline rows
            // whose Name column, named as Description, gives the captions Northern and Southern.
            File.WriteAllText(file, File.ReadAllText(file).Replace("<Space Kind=\"Measure\"", "<Space Kind=\"Dimension\" Name=\"Region\" Identity=\"Id\" Description=\"Name\">" +
                "<Source Type=\"1\" Connection=\"Id,0&#xA;Name,0\"><Data>North;Northern\nSouth;Southern</Data></Source></Space>\n<Space Kind=\"Measure\""));
            using (MainForm form = Window.Open(file))
            {
                using (new Modals(tool =>
                {
                    // The tool behind File entry 11 is driven through its named controls: first
                    // the pattern, then the action button.
                    Host.Get<TextBox>(tool, "patern").Text = "X0*";
                    Host.Get<Button>(tool, "action").PerformClick();
                }))
                    Window.Item(form, 0, 11).PerformClick();
                // Caption 0 is (undefined). Traced through the asserts, X0* turns Northern into
                // Xo******: the first character becomes X, the second is kept and the rest become
                // stars, so the length of 8 stays.
                Assert.Equal(new[] { "(undefined)", "Xo******", "Xo******" }, Window.Report(form).CloneDataSpace().GetDimension("Region").Caption);
            }
            // A report without dimensions: the strings of the chosen column.
            using (MainForm form = Window.Open(Docs.Write(Run.NewFolder(), "Fruit", "T-menu")))
            {
                using (new Modals(tool =>
                {
                    // With the column option checked, the column at index 1 of the list is masked
                    // the same way, so Apples, 6 characters, becomes Xp****.
                    Host.Get<RadioButton>(tool, "colRadio").Checked = true;
                    Host.Get<ComboBox>(tool, "columns").SelectedIndex = 1;
                    Host.Get<TextBox>(tool, "patern").Text = "X0*";
                    Host.Get<Button>(tool, "action").PerformClick();
                }))
                    Window.Item(form, 0, 11).PerformClick();
                Assert.Equal(new[] { "Xp****", "Xe***", "Xl***" }, Window.Report(form).CloneDataSpace().Measures[0].Columns[1].stringData);
            }
        }

        [Fact]
        public void LanguageChoiceRelocalisesTheMenus()
        {
            using (MainForm form = Window.Open(Docs.Write(Run.NewFolder(), "Fruit", "T-menu")))
            {
                // The Help menu's first entry lists languages. After each choice the File menu's
                // caption is read again through an entry's OwnerItem.
                Language(form, InForum.Resources.Text.Languages.Polish).PerformClick();
                Assert.Equal("Plik", Window.Item(form, 0, 6).OwnerItem.Text);
                Language(form, InForum.Resources.Text.Languages.English).PerformClick();
                Assert.Equal("File", Window.Item(form, 0, 6).OwnerItem.Text);
            }
        }

        private static ToolStripItem Language(MainForm form, InForum.Resources.Text.Languages language)
        {
            // Picks the first item whose Tag equals the language; First throws if there is none.
            return Window.Item(form, 1, 0).DropDownItems.Cast<ToolStripItem>().First(item => language.Equals(item.Tag));
        }

        [Fact]
        public void KeyRequestNamesTheVendorAndAForeignLicenceFileIsRefused()
        {
            string folder = Run.NewFolder(), key = Path.Combine(folder, "request.key"), foreign = Path.Combine(folder, "foreign.lic");
            File.WriteAllText(foreign, "not a licence");
            // Starts true, so the assertion passes only if the activation step ran and found no OK
            // result.
            bool accepted = true;
            // Three steps in dialog order: the activation form, where the buttons at control
            // positions 1 and 2 are clicked, then the dialog given request.key, then the one given
            // the foreign file. The form's DialogResult then tells whether the licence was taken.
            using (MainForm form = Window.Open(Docs.Write(folder, "Fruit", "T-licence")))
            using (new Modals(activation =>
            {
                ((Button)activation.Controls[1]).PerformClick();
                ((Button)activation.Controls[2]).PerformClick();
                accepted = activation.DialogResult == DialogResult.OK;
            }, dialog => Window.Choose(dialog, key), dialog => Window.Choose(dialog, foreign)))
                Window.Item(form, 1, 2).PerformClick();
            Assert.False(accepted);
            // The request file is decrypted with LicenseProxy.Decrypt and the fixed key text, then
            // read as a 32-bit integer followed by length-prefixed UTF-8 strings. The first two
            // strings are skipped, and the third is the vendor the document was written with.
            var reader = new BinaryReader(new MemoryStream(LicenseProxy.Decrypt(File.ReadAllBytes(key), "REQUEST_KEY_PLACEHOLDER")), Encoding.UTF8);
            Assert.Equal(101, reader.ReadInt32());
            reader.ReadString();
            reader.ReadString();
            Assert.Equal("T-licence", reader.ReadString());
        }

        [Fact]
        public void CtrlShiftF2WritesTheDataSpaceDefinition()
        {
            string folder = Run.NewFolder(), definition = Path.Combine(folder, "fruit.i3edl");
            using (MainForm form = Window.Open(Docs.Write(folder, "Fruit", "T-menu")))
            using (new Modals(dialog => Window.Choose(dialog, definition)))
            {
                // 0x100 is the Win32 WM_KEYDOWN message. ProcessCmdKey is non-public, so it is
                // called by reflection with keyData Control+Shift+F2, as the form would receive
                // that key chord.
                var message = Message.Create(form.Handle, 0x100, (IntPtr)Keys.F2, IntPtr.Zero);
                typeof(MainForm).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { message, Keys.Control | Keys.Shift | Keys.F2 });
            }
            // Read after both usings close, so the dialog step has finished; the definition is a
            // DataSpace element that names the Fruit space.
            string text = File.ReadAllText(definition);
            Assert.StartsWith("<DataSpace>", text);
            Assert.Contains("Name=\"Fruit\"", text);
        }
    }
}
