/*
 * Drives the host's dialogs through MainForm's handlers or their own, then checks the objects and
 * the ReportingPlusHost.config they leave behind. Each test builds a repository with
 * Host.Repository and loads it with Host.Config. Where a handler shows a modal form, the call is
 * wrapped in Modals or Host.Unattended so the form is acted on and closed instead of blocking.
 * Saved reloads the config file from disk, so assertions see what was written and not only what
 * the objects hold. The scheduler test reads the task file back through ReportingPlus.Program and
 * restores that class's static fields afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using DomData.Controls;
using ICSharpCode.SharpZipLib.Zip;
using InForum.Document.Template.ExternalFormatedDocument;
using ReportingPlusHost;
using HostForm = ReportingPlusHost.MainForm;
using ReportingPlusHost.Controls;
using Xunit;

namespace ReportingPlus.Tests
{
    /// <summary>
    /// The host's settings, scheduler, zip drop and version notice, each reached the way MainForm
    /// reaches it; modal dialogs are driven once shown.
    /// </summary>
    public class HostDialogs
    {
        /// <summary>
        /// Reads the config file fresh from disk, so the assertions check what the dialogs saved.
        /// </summary>
        private static XmlDocument Saved(string folder)
        {
            var xml = new XmlDocument();
            xml.Load(Path.Combine(folder, "ReportingPlusHost.config"));
            return xml;
        }

        [Fact]
        public void ParameterDialogSavesAMoveIntoAFolderAndADeletion()
        {
            // Year and Month sit in the Time folder and Region is outside any folder; the test
            // moves Region into Time and removes Month.
            string folder = Host.Repository("<Connection Type=\"5\" Server=\"\" />", "<Folder Description=\"Time\">\n<Parameter Name=\"Year\" Description=\"Year\" Type=\"7\" StartValue=\"2024\" />\n" +
                "<Parameter Name=\"Month\" Description=\"Month\" Type=\"0\" />\n</Folder>\n<Parameter Name=\"Region\" Description=\"Region\" Type=\"0\">N;North\nS;South</Parameter>");
            Host.Doc(Path.Combine(folder, "Solutions", "Sales.i3egl"), "Sales", HostTests.DocParams);
            AppConfig config = Host.Config(folder);
            using (var form = new HostForm(config, new AppCommandLineParam()))
            {
                // Parameters are reloaded before the dialog opens so its tree lists all three.
                form.ReloadParameters();
                // The first action drives the parameter dialog. The second answers Yes on a later
                // modal form.
                using (new Modals(dialog =>
                {
                    TreeControl tree = Host.Get<TreeControl>(dialog, "lstParams");
                    // Root.Child is the Time folder; its first child is Year and the next is
                    // Month, which is hidden here and is absent from the saved list checked below.
                    TreeItem time = tree.Root.Child;
                    time.Child.NextNode.Hidden = true;
                    // Time.NextNode is Region, the node after the folder, which this appends as
                    // Time's last child.
                    time.AddLast(time.NextNode);
                    // A new folder may be dropped beside another folder, not into it; deleted while empty.
                    Host.Call(dialog, "AddFolder_Click", null, EventArgs.Empty);
                    // Scans rows at x = 40 from the top to find the first pixel row that belongs
                    // to Time.
                    int top = Enumerable.Range(0, tree.Height).First(y => tree.GetItem(40, y) == time);
                    Func<int, DragDropEffects> dropOnTime = offset =>
                    {
                        Point point = tree.PointToScreen(new Point(40, top + offset));
                        // A drag of the current node is built at a screen point offset from Time's
                        // top row, and the effect OnDragOver sets is returned.
                        var drag = new DragEventArgs(new DataObject(typeof(TreeItem).FullName, tree.CurrentNode), 0, point.X, point.Y, DragDropEffects.Move, DragDropEffects.None);
                        Host.Call(tree, "OnDragOver", drag);
                        return drag.Effect;
                    };
                    // Two pixels into Time's row counts as dropping beside it and is allowed; the
                    // middle of the row means dropping into the folder, which is refused.
                    Assert.Equal(DragDropEffects.Move, dropOnTime(2));
                    Assert.Equal(DragDropEffects.None, dropOnTime(tree.RowSize / 2));
                    // The delete removes the new folder, which is still empty.
                    Host.Call(dialog, "DelBtn_Click", null, EventArgs.Empty);
                    Host.Call(dialog, "btnSave_Click", null, EventArgs.Empty);
                    dialog.Close();
                }, box => box.DialogResult = DialogResult.Yes))
                    Host.Call(form, "RibbonStatus_Click", null, EventArgs.Empty);
            }
            // Month is gone and Region follows Year, now inside Time at index 1.
            Assert.Equal("Year Region", string.Join(" ", config.Parameters.Select(p => p.Name)));
            Assert.Equal("Time", config.Parameters[1].Folder);
            XmlNode parameters = Saved(folder).SelectSingleNode("//Parameters");
            // Both remaining parameters are saved under the one Time folder, with no second folder
            // for the deleted one.
            Assert.Equal("Year Region", string.Join(" ", parameters.SelectNodes("Folder[@Description='Time']/Parameter/@Name").Cast<XmlNode>().Select(n => n.Value)));
            Assert.Equal(2, parameters.SelectNodes(".//Parameter").Count);
            Assert.Equal(1, parameters.SelectNodes("Folder").Count);
            // Region's inline list keeps its line break through the save.
            Assert.Equal("N;North\nS;South", parameters.SelectSingleNode(".//Parameter[@Name='Region']").InnerText);
        }

        [Fact]
        public void DatabaseSettingsSaveTheChosenOdbcSource()
        {
            // The String element is not edited by the dialog; it is checked after the save to show
            // it survives.
            string folder = Host.Repository("<Connection Type=\"5\" Server=\"\" />\n<String Prefix=\"'\" Sufix=\"'\" />");
            AppConfig config = Host.Config(folder);
            using (var dialog = new DBConfig(config.Connection))
            {
                // Index 4 of cmbType is stored below as ConnectionType 3.
                Host.Get<ComboBox>(dialog, "cmbType").SelectedIndex = 4;
                // Only the ODBC source name is entered; the saved Server gains the
                // trusted-connection part and no user is stored.
                Host.Get<ComboBox>(Host.Get<DataBaseConfig>(dialog, "dbConfig"), "cmbODBC").Text = "Shop";
                // With no action, any modal form the OK handler shows is closed.
                using (Host.Unattended<Form>())
                    Host.Call(dialog, "btnOK_Click", null, EventArgs.Empty);
            }
            ConnectionConfig saved = Host.Config(folder).Connection;
            Assert.Equal(3, saved.ConnectionType);
            Assert.Equal("DSN=Shop;Trusted_Connection=yes;", saved.Server);
            Assert.Null(saved.User);
            Assert.Equal("'", ((XmlElement)Saved(folder).SelectSingleNode("//String")).GetAttribute("Prefix"));
            // With a database login the user is kept when the settings are opened and confirmed again.
            for (int round = 0; round < 2; round++)
                using (var dialog = new DBConfig(Host.Config(folder).Connection))
                {
                    var panel = Host.Get<DataBaseConfig>(dialog, "dbConfig");
                    if (round == 0)
                    {
                        Host.Get<ComboBox>(panel, "cmbAuthentication").SelectedIndex = 1;
                        Host.Get<TextBox>(panel, "txtUser").Text = "bob";
                    }
                    using (Host.Unattended<Form>())
                        Host.Call(dialog, "btnOK_Click", null, EventArgs.Empty);
                }
            Assert.Equal("bob", Host.Config(folder).Connection.User);
        }

        [Fact]
        public void MailSettingsAreSavedWithUserAndPasswordEncrypted()
        {
            // An empty Parameters element before the mail settings.
            string folder = Host.Repository("<Connection Type=\"5\" Server=\"\" />\n<Parameters />\n<Smtp Server=\"127.0.0.1\" Port=\"2525\" SSL=\"0\" From=\"rp@example.org\" To=\"boss@example.org\" />");
            AppConfig config = Host.Config(folder);
            using (var form = new HostForm(config, new AppCommandLineParam()))
            {
                // The action fills the mail dialog and sets its DialogResult to OK, which closes a
                // modal WinForms form.
                using (Host.Unattended<MailSettings>(dialog =>
                {
                    Host.Get<CheckBox>(dialog, "chxAuthentication").Checked = true;
                    Host.Get<CheckBox>(dialog, "chxSSL").Checked = true;
                    Host.Get<DataEditor>(dialog, "txtUser").InternalEditor.Text = "mailer";
                    Host.Get<DataEditor>(dialog, "txtPwd").InternalEditor.Text = "s3cret";
                    dialog.DialogResult = DialogResult.OK;
                }))
                    Host.Call(form, "RibbonMail_Click");
            }
            Assert.Equal("mailer", config.MailUser);
            var smtp = (XmlElement)Saved(folder).SelectSingleNode("//Smtp");
            Assert.Equal("1", smtp.GetAttribute("SSL"));
            // The password is not stored as typed, but a fresh AppConfig reads it back decrypted.
            // The port keeps its string form "2525".
            Assert.NotEqual("s3cret", smtp.GetAttribute("Password"));
            AppConfig reread = Host.Config(folder);
            Assert.Equal("mailer", reread.MailUser);
            Assert.Equal("s3cret", reread.MailPassword);
            Assert.Equal("2525", reread.MailPort);
            // A caller may leave out the optional user and password.
            using (Host.Unattended<MailSettings>(dialog => dialog.DialogResult = DialogResult.OK))
                Assert.Null(MailSettings.Show(new[] { "127.0.0.1", "25", "", "", "0" })[5]);
        }

        [Fact]
        public void ScheduledTaskIsReadBackByReportingPlusAndListed()
        {
            // The SMTP user and password are written already encrypted with
            // ExternalSource.CryptString, and the test expects ReportingPlus to read them back in
            // plain text.
            string folder = Host.Repository("<Connection Type=\"3\" Server=\"DSN=Shop\" />\n<Smtp Server=\"127.0.0.1\" Port=\"2525\" SSL=\"1\" User=\"" +
                ExternalSource.CryptString(true, "mailer") + "\" Password=\"" + ExternalSource.CryptString(true, "pw") + "\" To=\"boss@example.org\" />", HostTests.Params);
            string doc = Host.Doc(Path.Combine(folder, "Solutions", "Sales.i3egl"), "Sales", HostTests.DocParams);
            string output = Path.Combine(folder, "Out");
            AppConfig config = Host.Config(folder);
            // The secure connection string is filled in before the form is built, as
            // Engine.Repository does.
            config.Connection.SecureConnectionString = config.Connection.CreateSecureConnectionString();
            using (var form = new HostForm(config, new AppCommandLineParam()))
            {
                form.ReloadParameters();
                // The Sales document must be current, because the scheduler dialog opens for the
                // selected document.
                Host.Tree(form).CurrentNode = Host.Item(Host.Tree(form).Root, "Sales");
                using (Host.Unattended<DocumentSchedule>(dialog =>
                {
                    Host.Get<DataEditor>(dialog, "txtName").InternalEditor.Text = "Monthly";
                    // Index 1 of cmbType shows up below as a .pdf extension on the output path.
                    Host.Get<ComboBox>(dialog, "cmbType").SelectedIndex = 1;
                    Host.Get<DataEditor>(dialog, "txtFolder").InternalEditor.Text = output;
                    // The {Year} placeholder is stored unexpanded in the output path that
                    // ReportingPlus reads.
                    Host.Get<DataEditor>(dialog, "txtFile").InternalEditor.Text = "Sales {Year}";
                    Host.Get<DataEditor>(dialog, "txtSplit").InternalEditor.Text = "Region";
                    Host.Call(dialog, "btnOK_Click", null, EventArgs.Empty);
                }))
                    Host.Call(form, "manageScheduler_Click", null, EventArgs.Empty);
                // taskList is keyed by document name and holds the names of that document's tasks.
                Assert.Equal(new[] { "Monthly" }, Host.Get<Dictionary<string, List<string>>>(form, "taskList")["Sales"]);
            }
            var item = new ExComboItem("Sales", "Monthly");
            Assert.Equal(output, item.Description);
            Assert.Equal(4, item.ImageIndex);

            // ReportingPlus keeps what it reads in static fields; they are put back afterwards.
            FieldInfo[] fields = typeof(ReportingPlus.Program).GetFields(BindingFlags.NonPublic | BindingFlags.Static);
            object[] before = fields.Select(f => f.GetValue(null)).ToArray();
            Func<string, object> read = name => fields.Single(f => f.Name == name).GetValue(null);
            try
            {
                // The task file is named document''task in the Scheduler folder, and ReadConfig
                // returns the document path stored inside it.
                Assert.Equal(doc, ReportingPlus.Program.ReadConfig(Path.Combine(folder, "Scheduler", "Sales''Monthly.i3skgl")));
                Assert.Equal(output + "\\Sales {Year}.pdf", read("outputSchedule"));
                Assert.Equal(3, read("connectionType"));
                Assert.Equal("DSN=Shop", read("connectionString"));
                Assert.Equal("Region", read("splitColumn"));
                var macros = (Dictionary<string, string>)read("macros");
                // Region's start value "N, S" reaches the macro as one id per line.
                Assert.Equal("N\nS", macros["Region"]);
                Assert.Equal("2024", macros["Year"]);
                Assert.Equal("127.0.0.1", read("smtpAddress"));
                Assert.Equal(2525, read("smtpPort"));
                // SSL="1" is read as true and the port as the number 2525.
                Assert.Equal(true, read("smtpSSL"));
                Assert.Equal("mailer", read("smtpAuthenticationUser"));
                Assert.Equal("pw", read("smtpAuthenticationPassword"));
            }
            finally
            {
                // Constants cannot be set and readonly fields are left alone, so only plain static
                // fields are put back.
                for (int i = 0; i < fields.Length; i++)
                    if (!fields[i].IsLiteral && !fields[i].IsInitOnly)
                        fields[i].SetValue(null, before[i]);
            }
        }

        [Fact]
        public void DroppedZipWithSolutionsFolderIsExtractedIntoTheRepository()
        {
            string folder = Host.Repository("<Connection Type=\"5\" Server=\"\" />");
            string source = Run.NewFolder(), zip = Path.Combine(source, "drop.zip");
            Host.Doc(Path.Combine(source, "Solutions", "Imported", "imp.i3egl"), "Imported sales", "");
            // Recursion is on and the filter keeps only .i3egl files, so the archive holds
            // Solutions/Imported/imp.i3egl and not the zip itself.
            new FastZip().CreateZip(zip, source, true, @"\.i3egl$");
            using (var form = new HostForm(Host.Config(folder), new AppCommandLineParam()))
            {
                // The drop carries the zip's path in the FileDrop format, as Explorer sends it.
                var drop = new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { zip }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy);
                using (Host.Unattended<Form>())
                    Host.Call(form, "mainForm_DragDrop", null, drop);
                Assert.True(File.Exists(Path.Combine(folder, "Solutions", "Imported", "imp.i3egl")));
                // The tree names the new item by the document's Name attribute, not its file name.
                Assert.NotNull(Host.Item(Host.Tree(form).Root, "Imported sales"));
            }
            // The check that refuses an archive before anything is extracted.
            string target = Path.Combine(folder, "Solutions");
            // IsInsideFolder is static, so Host.Call invokes it through the type with no instance.
            Assert.False((bool)Host.Call(typeof(HostForm), "IsInsideFolder", target, "../evil.txt"));
            // "Solutions2" begins with the text "Solutions", so the check must compare whole
            // folder names and not a bare string prefix.
            Assert.False((bool)Host.Call(typeof(HostForm), "IsInsideFolder", target, "../Solutions2/x.i3egl"));
            Assert.True((bool)Host.Call(typeof(HostForm), "IsInsideFolder", target, "Plain/x.i3egl"));
        }

        [Fact]
        public void VersionNoticeShowsAndGoesAwayOnNotNow()
        {
            string folder = Host.Repository("<Connection Type=\"5\" Server=\"\" />");
            using (var form = new HostForm(Host.Config(folder), new AppCommandLineParam()))
            {
                // ShowVersionInfo puts the notice control into rpVersionChecker and onto the
                // form's controls.
                Host.Call(form, "ShowVersionInfo");
                var notice = Host.Get<Control>(form, "rpVersionChecker");
                Assert.Contains(notice, form.Controls.Cast<Control>());
                Host.Call(notice, "lblDontGet_Click", null, EventArgs.Empty);
                // Clicking the label removes the control from the form and clears the field.
                Assert.Null(Host.Get<Control>(form, "rpVersionChecker"));
                Assert.DoesNotContain(notice, form.Controls.Cast<Control>());
            }
        }
    }
}
