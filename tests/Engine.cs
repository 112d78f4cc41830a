/*
 * Tests the host's parameter loading against a SQLite database reached through ODBC, and
 * ReportingPlus preparing a document from a scheduler task file. Repository builds a new folder
 * holding a regions table, a ParameterData file and a host config, and makes that folder the
 * current directory. It then loads the parameters through ParameterEditor, so every test that
 * calls it starts from filled values and pick lists. The last test works on its own folder
 * instead. It calls ReadConfig on a task file and then PrepareEGLDocument on the path ReadConfig
 * returns.
 */
using System;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using DomData.Controls;
using InForum.Document.Template.ExternalFormatedDocument;
using ReportingPlusHost;
using Xunit;

namespace ReportingPlus.Tests
{
    /// <summary>
    /// The engine stand-in as the programs use it: the host's parameter panel on an ODBC source,
    /// inline lists and a ParameterData file; ReportingPlus preparing a document from a task.
    /// </summary>
    public class Engine
    {
        /// <summary>A repository on a SQLite file through ODBC; the config read as the host reads it.</summary>
        private static AppConfig Repository(out string database)
        {
            string folder = Run.NewFolder();
            foreach (string sub in new[] { "Solutions", "Documents", "Scheduler" })
                Directory.CreateDirectory(Path.Combine(folder, sub));
            database = Path.Combine(folder, "shop.db");
            // The same driver string goes into the config's Connection element below, so the
            // host's Region query reads this table.
            using (var db = new OdbcConnection("Driver=SQLite3;Database=" + database))
            {
                db.Open();
                new OdbcCommand("CREATE TABLE regions (code TEXT, name TEXT, sort INTEGER)", db).ExecuteNonQuery();
                // South is inserted before North, so the North, South order the first test expects
                // does not come from insertion order.
                new OdbcCommand("INSERT INTO regions VALUES ('S', 'South', 2), ('N', 'North', 1)", db).ExecuteNonQuery();
            }
            // The test expects Year to load as the current year minus one, not the config's
            // StartValue of 2000, so this formula sets the default.
            File.WriteAllText(Path.Combine(folder, "ParameterData.i3edl"), "<DataSpace><Space Kind=\"Measure\" Name=\"Global\" Settings=\"2048\"><Source Type=\"1\" /><Field Name=\"Year\" Type=\"7\" Formula=\"{Year}-1\" /></Space></DataSpace>");
            // Region is a multi-value list filled by the SQL query, which returns Id, Name and
            // Sort columns. Product is an inline list with one id;caption pair per line. Due is
            // hidden and has no start value.
            File.WriteAllText(Path.Combine(folder, "ReportingPlusHost.config"), "<configuration>\n<applicationSettings>\n" +
                "<ParameterData>ParameterData.i3edl</ParameterData>\n" +
                "<Connection Type=\"3\" Server=\"Driver=SQLite3;Database=" + database + "\" />\n<Parameters>\n" +
                "<Parameter Name=\"Year\" Description=\"Year\" Type=\"7\" StartValue=\"2000\" />\n" +
                "<Parameter Name=\"Region\" Description=\"Regions\" Type=\"0\" MultiValue=\"1\">SELECT code AS Id, name AS Name, sort AS Sort FROM regions</Parameter>\n" +
                "<Parameter Name=\"Product\" Description=\"Product\" Type=\"0\">A;Apples (red)\nP;Pears</Parameter>\n" +
                "<Parameter Name=\"Due\" Description=\"Due\" Type=\"8\" Hidden=\"1\" />\n" +
                "</Parameters>\n</applicationSettings>\n</configuration>");
            Environment.CurrentDirectory = folder;
            // No file is written at this exe path; the settings come from the
            // ReportingPlusHost.config written beside it.
            var config = new AppConfig(Path.Combine(folder, "ReportingPlusHost.exe"), true);
            // The secure connection string is filled in before LoadParameters, as the scheduler
            // test in HostDialogs also does.
            config.Connection.SecureConnectionString = config.Connection.CreateSecureConnectionString();
            new ParameterEditor("info").LoadParameters(config);
            return config;
        }

        [Fact]
        public void ParameterPanelLoadsDefaultsAndPickLists()
        {
            string database;
            AppConfig config = Repository(out database);
            Assert.Equal((DateTime.Now.Year - 1).ToString(), config.Parameters.Single(p => p.Name == "Year").Value);
            var region = config.Parameters.Single(p => p.Name == "Region").Dimension;
            // The list starts with an empty entry, caption "(undefined)" and id "", and the
            // database rows follow it.
            Assert.Equal(new[] { "(undefined)", "North", "South" }, region.Caption);
            Assert.Equal(new[] { "", "N", "S" }, region.IDStr);
            ParameterConfig product = config.Parameters.Single(p => p.Name == "Product");
            Assert.Equal(new[] { "(undefined)", "Apples (red)", "Pears" }, product.Dimension.Caption);
            // A hidden date without a value is accepted as no input.
            Assert.Equal(string.Empty, config.Parameters.Single(p => p.Name == "Due").UIValue);
            // The popup's filter: * and ? are wildcards, any other character is taken as typed.
            var list = new ParameterValidValues(200, new DataEditor(product).InternalEditor);
            // The parentheses in the mask match literally, so only "Apples (red)" matches. It sits
            // at index 1 because index 0 is the "(undefined)" entry.
            Host.Get<PromptTextBox>(list, "txtEdit").Text = "*(red)";
            Host.Call(list, "ApplyMask", 0);
            Assert.Equal(1, Host.Get<int>(list, "selectedIndex"));
            Assert.Equal(0, product.Dimension.GetDisableState(1));
        }

        [Fact]
        public void ChosenMembersAreQuotedForTheDatabase()
        {
            string database;
            ParameterConfig region = Repository(out database).Parameters.Single(p => p.Name == "Region");
            // The ids are entered as S, N. The outputs below come back as N then S, with each id
            // quoted for SQL and the Description "Regions" used as a prefix.
            region.Value = "S, N";
            region.Dimension = region.Dimension;
            Assert.True(region.AcceptValue());
            Assert.Equal("'N', 'S'", region.DBValue);
            Assert.Equal("N, S", region.UIValue);
            Assert.Equal("Regions: North, South", region.ValueDescription);
        }

        [Fact]
        public void OdbcConnectionTestReportsTheDriversError()
        {
            string database;
            Repository(out database);
            var panel = new DataBaseConfig(new ConnectionConfig());
            Assert.Null(panel.TestResult("Driver=SQLite3;Database=" + database, InForum.Document.Template.ExternalDataSpace.ExternalSource.SourceType.ODBC));
            // TestResult gives null when the connection opens and a message when the driver fails,
            // here because the DSN names no configured source.
            Assert.NotNull(panel.TestResult("DSN=NoSuchSource", InForum.Document.Template.ExternalDataSpace.ExternalSource.SourceType.ODBC));
        }

        [Fact]
        public void TaskSettingsApplyToThePreparedDocument()
        {
            string folder = Run.NewFolder();
            // The inline source is replaced by an ODBC source on DSN=Old, so the test can check
            // that the task's connection overrides it.
            string doc = Docs.Write(folder, "Fruit", "T-task", "<Source Type=\"3\" Connection=\"DSN=Old\"><Definition>SELECT 1</Definition></Source>");
            // The two apostrophes split the document name from the task name; the expected output
            // file is "Fruit Daily".
            string task = Path.Combine(folder, "Fruit''Daily.i3skgl");
            File.WriteAllText(task, "<scheduler type=\"0\" folder=\"" + folder + "\"><egl>" + doc + "</egl>" +
                "<connection type=\"3\">" + ExternalSource.CryptString(true, "DSN=New") + "</connection><Vendor>V-task</Vendor>" +
                "<Parameter Name=\"Year\">={Year}=1=0</Parameter></scheduler>");
            // ReadConfig returns the egl path from the task and keeps the task's settings in
            // Program's static fields. PrepareEGLDocument then applies those settings to the
            // loaded document, so the two calls must come in this order.
            ExternalFormatedDocument prepared = Program.PrepareEGLDocument(Program.ReadConfig(task));
            Assert.Equal("DSN=New", prepared.Spaces[0].Sources[0].SourceConnection);
            Assert.Equal("V-task", prepared.Vendor);
            // The task's Year formula is expected to give December 31 of last year.
            Assert.Equal((DateTime.Now.Year - 1) + "-12-31", prepared.Parameters.GetValue("Year"));
            Assert.Equal(folder + "\\Fruit Daily.xlsx", prepared.OutputFile);
            Assert.Equal(16, prepared.DoumentType);
        }
    }
}
