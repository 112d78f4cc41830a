using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using InForum.DataEngine;
using InForum.Document.Template.ExternalFormatedDocument;
using Xunit;

namespace ReportingPlus.Tests
{
    /// <summary>
    /// The report window's File and Help menu jobs on a report loaded as the window loads it.
    /// </summary>
    public class ReportMenu
    {
        private static ThreadedControl Loaded(string file)
        {
            var control = new ThreadedControl(Program.PrepareEGLDocument(file), null);
            control.ProcessingMethod();
            Assert.Null(control.ProcessingErrorTrace(true));
            return control;
        }

        [Fact]
        public void TemplatesAreListedAndAChosenOneIsRenderedWithTheGroupingAndTotals()
        {
            string folder = Run.NewFolder(), templates = Path.Combine(folder, "RDLTemplates");
            Directory.CreateDirectory(templates);
            File.WriteAllText(Path.Combine(templates, "a.rdl"), "<Report xmlns=\"http://schemas.microsoft.com/sqlserver/reporting/2008/01/reportdefinition\"><Description>Plain layout</Description></Report>");
            File.WriteAllText(Path.Combine(templates, "b.rdl"), "<Report />");
            var control = new ThreadedControl(Program.PrepareEGLDocument(Docs.Write(folder, "Fruit", "T-menu")), null);
            control.Document.Templates.Add(new ExternalTemplate(templates));
            control.ProcessingMethod();
            List<KeyValuePair<string, string>> list = control.GetTemplates();
            Assert.Contains(new KeyValuePair<string, string>(Path.Combine(templates, "a.rdl"), "Plain layout"), list);
            Assert.Contains(new KeyValuePair<string, string>(Path.Combine(templates, "b.rdl"), "b"), list);
            MainForm.GroupingType = 4;
            MainForm.SummaryType = 1;
            control.ChangeTemplate(list[0].Key);
            Assert.Equal(list[0].Key, control.Document.RdlTemplatePath);
            Assert.Equal(4, control.Document.VisualForm);
            Assert.Equal(1, control.Document.Summary);
        }

        [Fact]
        public void GenerateAsPdfWritesTheSameDataInTheChosenType()
        {
            ThreadedControl report = Loaded(Docs.Write(Run.NewFolder(), "Generated", "T-menu"));
            ExternalFormatedDocument copy = report.CloneInputDocument(4);
            var pdf = new ThreadedControl(copy, report.CloneDataSpace()) { ExecuteShell = false };
            pdf.ProcessingMethod();
            Assert.Null(pdf.ProcessingErrorTrace(true));
            Assert.Equal(Path.Combine(Path.GetTempPath(), "Generated.pdf"), copy.OutputFile);
            Assert.StartsWith("%PDF", File.ReadAllText(copy.OutputFile));
            Assert.Equal(10, report.Document.DoumentType);
        }

        [Fact]
        public void SavedReportOpensWithItsDataAndWithoutSources()
        {
            string folder = Run.NewFolder(), saved = Path.Combine(folder, "saved.i3egl");
            Loaded(Docs.Write(folder, "Fruit", "T-menu")).Save(saved);
            Assert.DoesNotContain("<Source ", File.ReadAllText(saved));
            DataSpace data = Loaded(saved).CloneDataSpace();
            Assert.Equal(new[] { "Apples", "Pears", "Plums" }, data.Measures[0].Columns[1].stringData);
        }

        [Fact]
        public void AnonymisingReplacesTheCaptionsOfTheChosenDimension()
        {
            string file = Docs.Write(Run.NewFolder(), "Fruit", "T-menu");
            File.WriteAllText(file, File.ReadAllText(file).Replace("<Space Kind=\"Measure\"", "<Space Kind=\"Dimension\" Name=\"Region\" Identity=\"Id\" Description=\"Name\">" +
                "<Source Type=\"1\" Connection=\"Id,0&#xA;Name,0\"><Data>North;Northern\nSouth;Southern</Data></Source></Space>\n<Space Kind=\"Measure\""));
            DataSpace data = Loaded(file).CloneDataSpace();
            using (var tool = new AnonymiseTool(data))
            {
                FieldInfo pattern = typeof(AnonymiseTool).GetField("patern", BindingFlags.NonPublic | BindingFlags.Instance);
                ((TextBox)pattern.GetValue(tool)).Text = "X0*";
                typeof(AnonymiseTool).GetMethod("Action_Click", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(tool, new object[] { null, null });
            }
            Assert.Equal(new[] { "(undefined)", "Xo******", "Xo******" }, data.GetDimension("Region").Caption);
        }

        [Fact]
        public void LanguageChoiceRelocalisesTheMenus()
        {
            using (var form = new MainForm(new string[0]))
            {
                var menu = (MenuStrip)typeof(MainForm).GetField("mainMenu", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                MethodInfo choose = typeof(MainForm).GetMethod("itemLang_DropDownItemClicked", BindingFlags.NonPublic | BindingFlags.Instance);
                choose.Invoke(form, new object[] { null, new ToolStripItemClickedEventArgs(new ToolStripMenuItem { Tag = InForum.Resources.Text.Languages.Polish }) });
                Assert.Equal("Plik", menu.Items[0].Text);
                choose.Invoke(form, new object[] { null, new ToolStripItemClickedEventArgs(new ToolStripMenuItem { Tag = InForum.Resources.Text.Languages.English }) });
                Assert.Equal("File", menu.Items[0].Text);
            }
        }

        [Fact]
        public void KeyRequestNamesTheVendorAndAForeignLicenceFileIsRefused()
        {
            byte[] request = LicenseProxy.Decrypt(MainForm.licenseProxy.GetVendorRequest("T-licence"), "REQUEST_KEY_PLACEHOLDER");
            var reader = new BinaryReader(new MemoryStream(request), Encoding.UTF8);
            Assert.Equal(101, reader.ReadInt32());
            reader.ReadString();
            reader.ReadString();
            Assert.Equal("T-licence", reader.ReadString());
            Assert.Null(MainForm.licenseProxy.ApplyLicense(Encoding.UTF8.GetBytes("not a licence"), new LicenseProxy.LicenseInfo(null), true));
        }

        [Fact]
        public void DataSpaceDefinitionAndDiagnosticsOfALoadedReport()
        {
            ThreadedControl report = Loaded(Docs.Write(Run.NewFolder(), "Fruit", "T-menu"));
            var definition = new InForum.Document.Template.ExternalDataSpace.ExternalDataSpace(new MemoryStream(report.Document.GetExternalDataSpace()));
            Assert.Equal(3, definition.GetDataSpace().Measures[0].Rows);
            Assert.Contains("Fruit (10)", report.ProcessingErrorTrace(false));
        }
    }
}
