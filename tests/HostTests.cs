/*
 * Holds shared helpers for the host tests, plus tests of start-up arguments, connection reading,
 * the document tree, search, parameter merging and opening a document as PDF. Host writes a
 * repository and its config and loads it as AppConfig. It also writes small one-field documents
 * and reaches private methods and fields by reflection through Call and Get. Unattended wraps
 * Modals so handlers that show modal forms run without waiting for input. Each test builds its own
 * repository, constructs MainForm on it, and checks the tree, the parameter list, the config or
 * the files the form writes. Params and DocParams are the repository and document parameter sets
 * that HostDialogs also uses.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using DomData.Controls;
using InForum.Document.Template.ExternalFormatedDocument;
using ReportingPlusHost;
using HostForm = ReportingPlusHost.MainForm;
using Xunit;

namespace ReportingPlus.Tests
{
    /// <summary>
    /// A repository for the host: Solutions, Documents and Scheduler folders, its config file (one
    /// element a line, as AppConfig's reader needs) and the current directory set to it.
    /// </summary>
    static class Host
    {
        /// <summary>
        /// Instance and static, public and private are all searched, so Call and Get reach event
        /// handlers, private fields and static helpers alike.
        /// </summary>
        const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;

        internal static string Repository(string settings, string parameters = "")
        {
            string folder = Run.NewFolder();
            foreach (string sub in new[] { "Solutions", "Documents", "Scheduler" })
                Directory.CreateDirectory(Path.Combine(folder, sub));
            // settings are placed as raw text before the Parameters element, and parameters go
            // inside it.
            File.WriteAllText(Path.Combine(folder, "ReportingPlusHost.config"), "<configuration>\n<applicationSettings>\n" + settings +
                "\n<Parameters>\n" + parameters + "\n</Parameters>\n</applicationSettings>\n</configuration>\n");
            // Relative paths in later steps resolve against this folder, such as pool.config
            // passed on the command line.
            Environment.CurrentDirectory = folder;
            return folder;
        }

        internal static AppConfig Config(string folder)
        {
            return new AppConfig(Path.Combine(folder, "ReportingPlusHost.exe"), true);
        }

        /// <summary>A document on inline data; parameters are Parameter elements.</summary>
        internal static string Doc(string path, string name, string parameters, int type = 10, string description = "Test")
        {
            // Parent folders are created first, so nested Solutions paths can be written directly.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The default type is 10. Each document has one inline source with a single text field
            // A and one row.
            File.WriteAllText(path, "<Document Name=\"" + name + "\" Description=\"" + description + "\" DocumentType=\"" + type + "\">\n<Parameters>" + parameters +
                "</Parameters>\n<Space Kind=\"Measure\" Name=\"S\" Id=\"1\">\n<Source Type=\"1\" Connection=\"A,0\"><Data>a</Data></Source>\n<Field Name=\"A\" Type=\"0\" />\n</Space>\n</Document>");
            return path;
        }

        internal static object Call(object target, string name, params object[] args)
        {
            // A Type target means a static method, which is invoked with a null instance.
            // GetMethod by name alone throws if the type has several overloads of that name.
            Type type = target as Type ?? target.GetType();
            return type.GetMethod(name, Any).Invoke(target is Type ? null : target, args);
        }

        internal static T Get<T>(object target, string name)
        {
            // The field is looked up on the runtime type, and private fields declared on a base
            // class are not found this way.
            return (T)target.GetType().GetField(name, Any).GetValue(target);
        }

        internal static TreeControl Tree(HostForm form)
        {
            return Get<TreeControl>(form, "navigator");
        }

        internal static SolutionItem Item(TreeItem root, string text)
        {
            // Items nested in folders are found from the root in these tests, so the NextSibling
            // chain visits more than one level. The method returns null when nothing matches.
            for (TreeItem item = root; item != null; item = item.NextSibling)
                if (item.Text == text)
                    return (SolutionItem)item;
            return null;
        }

        /// <summary>Until disposed, hands the first modal form, a T, to act and closes any other.</summary>
        internal static IDisposable Unattended<T>(Action<T> act = null) where T : Form
        {
            // Without an action, plain Modals closes every modal form that appears.
            return act == null ? new Modals() : new Modals(form => act((T)form));
        }
    }

    public class HostTests
    {
        /// <summary>
        /// Region is a multi-value inline list with start value "N, S"; Year is numeric with start
        /// value 2024.
        /// </summary>
        internal const string Params = "<Parameter Name=\"Region\" Description=\"Region\" Type=\"0\" StartValue=\"N, S\" MultiValue=\"1\">N;North\nS;South</Parameter>\n" +
            "<Parameter Name=\"Year\" Description=\"Year\" Type=\"7\" StartValue=\"2024\" />";
        /// <summary>
        /// Region refers to the repository parameter through its Reference; Year has none.
        /// </summary>
        internal const string DocParams = "<Parameter Name=\"Region\" Reference=\"-Region\" /><Parameter Name=\"Year\" />";

        [Fact]
        public void StartTakesTheConnectionFromThePoolByKey()
        {
            string folder = Host.Repository("<Connection Type=\"5\" Server=\"\" />");
            // The pool lists a text connection on the folder and an ODBC one under the key odbc;
            // the repository config itself says Type 5.
            File.WriteAllText(Path.Combine(folder, "pool.config"), "<Connections>\n<Connection Key=\"txt\" Type=\"5\" Server=\"" + folder + "\" />\n" +
                "<Connection Key=\"odbc\" Name=\"Shop\" Type=\"3\" Server=\"Driver=SQLite3;Database=shop.db\" />\n</Connections>\n");
            // The string array is wrapped in an object array so Invoke passes it as
            // ParseArguments' single argument, not as the argument list.
            var args = (AppCommandLineParam)Host.Call(typeof(ReportingPlusHost.Program), "ParseArguments", new object[] { new[] { "/K", "odbc", "/x", "/p", "pool.config" } });
            AppConfig config = Host.Config(folder);
            // The settings (ribbon, parameter dialog) need write access, which Mono cannot read from ACLs.
            Assert.True(config.HasWriteAccess);
            // The assertions run after the form is built, which is where the /K key swaps the Type
            // 5 connection for the pool's odbc entry.
            using (new HostForm(config, args))
            {
                Assert.Equal("odbc", config.ConnectionKey);
                Assert.Equal(3, config.Connection.ConnectionType);
                Assert.Equal("Driver=SQLite3;Database=shop.db", config.Connection.Server);
            }
        }

        [Fact]
        public void ConnectingTestsTheOdbcSourceAndKeepsTheSecurityQuery()
        {
            string folder = Host.Repository("");
            string server = "Driver=SQLite3;Database=" + Path.Combine(folder, "shop.db");
            // Opening the connection once creates shop.db, so the later connection test has a
            // database file to reach.
            using (var db = new OdbcConnection(server))
                db.Open();
            // The config is rewritten with the Security query appended to the Server string.
            File.WriteAllText(Path.Combine(folder, "ReportingPlusHost.config"), "<configuration>\n<applicationSettings>\n<Connection Type=\"3\" Server=\"" + server +
                ";Security=SELECT 1\" />\n<Parameters />\n</applicationSettings>\n</configuration>\n");
            AppConfig config = Host.Config(folder);
            using (var form = new HostForm(config, new AppCommandLineParam()))
            {
                using (Host.Unattended<Form>())
                    Host.Call(form, "ReconnectApplication", false);
                // After reconnecting, the secure string still carries the Security query appended
                // to the server.
                Assert.Equal(server + ";Security=SELECT 1", config.Connection.SecureConnectionString);
            }
        }

        [Fact]
        public void ConnectionReadsBothCiphersAndEncryptsAPlainPassword()
        {
            // The server is encrypted with ConnectionConfig.Cipher and the user with
            // ExternalSource.CryptString, while the password is left plain, so one config holds
            // both ciphers and a plain value.
            string server = ConnectionConfig.Cipher.Encrypt("DSN=Shop;Security=SELECT '{REPOSITORY}'");
            string folder = Host.Repository("<Connection Type=\"3\" Server=\"" + server + "\" User=\"" + ExternalSource.CryptString(true, "bob") + "\" Password=\"pw\" />");
            AppConfig config = Host.Config(folder);
            Assert.Equal("DSN=Shop", config.Connection.Server);
            // The Security part is split off the server, and its {REPOSITORY} placeholder is
            // replaced by the repository folder.
            Assert.Equal("SELECT '" + folder + "'", config.Connection.Security);
            Assert.Equal("bob", config.Connection.User);
            Assert.Equal("pw", config.Connection.Password);
            // The plain password raises UnsecureFlag. The file is rewritten with the password
            // encrypted, so the next read reports 0.
            Assert.Equal(1, config.Connection.UnsecureFlag);
            var xml = new XmlDocument();
            xml.Load(Path.Combine(folder, "ReportingPlusHost.config"));
            string stored = ((XmlElement)xml.SelectSingleNode("//Connection")).GetAttribute("Password");
            Assert.NotEqual("pw", stored);
            Assert.Equal("pw", ConnectionConfig.Cipher.Decrypt(stored));
            Assert.Equal(0, Host.Config(folder).Connection.UnsecureFlag);
            // The salt comes from the clock's millisecond; the one drawn at 507 ("OODT") gives a key
            // whose last byte is zero.
            while (DateTime.UtcNow.Millisecond != 507) { }
            Assert.Equal("pw", ConnectionConfig.Cipher.Decrypt(ConnectionConfig.Cipher.Encrypt("pw")));
        }

        [Fact]
        public void TreeReadsDocumentHeadersAndMergesDocumentFolders()
        {
            string folder = Host.Repository("<Connection Type=\"5\" Server=\"\" />");
            // Month has no Reference, Region's starts with '-' and Inner's is "x"; only Month and
            // Region are expected in the item's parameter list.
            Host.Doc(Path.Combine(folder, "Solutions", "Finance", "costs.i3egl"), "Costs", "<Parameter Name=\"Month\" /><Parameter Name=\"Region\" Reference=\"-R\" /><Parameter Name=\"Inner\" Reference=\"x\" />", 11, "Monthly costs");
            // This document has an empty Name and Description, type 16 and a Data element, and is
            // expected to show as "Saved" with data.
            File.WriteAllText(Path.Combine(folder, "Solutions", "Saved.i3egl"), "<Document Name=\"\" Description=\"\" DocumentType=\"16\">\n<Parameters><Parameter Name=\"Month\" /></Parameters>\n<Space Kind=\"Measure\" Name=\"S\" Id=\"1\" />\n<Data>AA==</Data>\n</Document>");
            Directory.CreateDirectory(Path.Combine(folder, "Documents", "Finance"));
            File.WriteAllText(Path.Combine(folder, "Documents", "Finance", "notes.txt"), "x");
            // Documents/Finance shares a name with Solutions/Finance, so its notes file is
            // expected under the same tree folder.
            File.WriteAllText(Path.Combine(folder, "Documents", "Agenda.txt"), "x");
            // A type other than report, cube, PDF or Excel, with no name or description.
            Host.Doc(Path.Combine(folder, "Solutions", "Finance", "chart.i3egl"), "", "", 12, "");
            AppConfig config = Host.Config(folder);
            using (var form = new HostForm(config, new AppCommandLineParam()))
            {
                TreeItem root = Host.Tree(form).Root;
                // Finance appears once at the top, and the Documents file is listed without its
                // extension.
                Assert.Equal(new[] { "Finance", "Agenda", "Saved" }, new[] { root.Child.Text, root.Child.NextNode.Text, root.Child.NextNode.NextNode.Text });
                SolutionItem costs = Host.Item(root, "Costs");
                Assert.Same(root.Child, costs.Parent);
                Assert.NotNull(Host.Item(root.Child.Child, "notes"));
                Assert.Equal(2, costs.ImageIndex);
                Assert.Equal("Monthly costs", costs.Description);
                Assert.Equal(new[] { "Month", "Region" }, costs.Parameters);
                SolutionItem saved = Host.Item(root, "Saved");
                Assert.True(saved.ContainsData);
                // Parameters is null for a document with data even though its header lists Month.
                Assert.Null(saved.Parameters);
                Assert.Equal(5, saved.ImageIndex);
                SolutionItem chart = Host.Item(root, "chart");
                Assert.Equal(3, chart.ImageIndex);
                // An empty Name falls back to the file name, and an empty Description gives
                // "Report".
                Assert.Equal("Report", chart.Description);
                // The solutions folder removed while the window is open.
                Directory.Delete(Path.Combine(folder, "Solutions"), true);
                // The reload must cope with the missing folder, and still lists Month and Region,
                // the names the Costs header gave.
                form.ReloadParameters();
                Assert.Equal("Month Region", string.Join(" ", config.Parameters.Select(p => p.Name)));
            }
        }

        [Fact]
        public void SearchHidesFoldersWithoutMatchesAndF5KeepsTheFilter()
        {
            string folder = Host.Repository("<Connection Type=\"5\" Server=\"\" />");
            string solutions = Path.Combine(folder, "Solutions");
            Host.Doc(Path.Combine(solutions, "A", "B", "deep.i3egl"), "Deep", "");
            Host.Doc(Path.Combine(solutions, "A", "other.i3egl"), "Other", "");
            Host.Doc(Path.Combine(solutions, "C", "x.i3egl"), "Xray", "");
            Host.Doc(Path.Combine(solutions, "top.i3egl"), "Top", "", 10, "Keeps the deep sea");
            using (var form = new HostForm(Host.Config(folder), new AppCommandLineParam()))
            {
                TreeControl tree = Host.Tree(form);
                // The search ignores case and also matches descriptions, so Top matches through
                // "Keeps the deep sea".
                Host.Call(form, "Ribbon_SearchChanged", null, "DEEP");
                Func<string, bool> hidden = text => Host.Item(tree.Root, text).Hidden;
                // A and B stay visible as ancestors of Deep; folders with no match below them are
                // hidden.
                Assert.False(hidden("A") || hidden("B") || hidden("Deep") || hidden("Top"));
                Assert.True(hidden("Other") && hidden("C") && hidden("Xray"));
                Assert.Equal("Top", tree.CurrentNode.Text);
                Host.Doc(Path.Combine(solutions, "C", "y.i3egl"), "Deeper", "");
                // F5 reloads the tree, which now includes Deeper under C, and applies the same
                // filter, so C reappears while Xray stays hidden.
                Host.Call(form, "navigator_KeyDown", null, new KeyEventArgs(Keys.F5));
                Assert.False(hidden("C") || hidden("Deeper"));
                Assert.True(hidden("Xray"));
                // An empty search makes every item visible again.
                Host.Call(form, "Ribbon_SearchChanged", null, "");
                Assert.False(hidden("C") || hidden("Xray") || hidden("Other"));
            }
        }

        [Fact]
        public void ParametersAreCompletedFromSolutionConfigsAndGroupedByFolder()
        {
            // F1 appears twice, and the expected order puts A and C together under F1 before B in
            // F2.
            string folder = Host.Repository("<Connection Type=\"5\" Server=\"\" />",
                "<Folder Description=\"F1\">\n<Parameter Name=\"A\" Type=\"0\" />\n</Folder>\n<Folder Description=\"F2\">\n<Parameter Name=\"B\" Type=\"0\" />\n</Folder>\n" +
                "<Folder Description=\"F1\">\n<Parameter Name=\"C\" Type=\"0\" />\n</Folder>");
            Host.Doc(Path.Combine(folder, "Solutions", "Sub", "doc.i3egl"), "Doc", "<Parameter Name=\"A\" /><Parameter Name=\"X\" /><Parameter Name=\"Y\" />");
            // The Sub folder's own config describes X, outside any folder; the Empty folder holds
            // nothing.
            File.WriteAllText(Path.Combine(folder, "Solutions", "Sub", "local.config"), "<configuration>\n<applicationSettings>\n<Parameters>\n<Folder Description=\"Empty\" />\n" +
                "<Parameter Name=\"X\" Description=\"From the solution\" Type=\"7\" />\n</Parameters>\n</applicationSettings>\n</configuration>\n");
            AppConfig config = Host.Config(folder);
            using (var form = new HostForm(config, new AppCommandLineParam()))
            {
                form.ReloadParameters();
                // Repository parameters come first, grouped by folder, and then the document's
                // extra names X and Y in document order.
                Assert.Equal("A C B X Y", string.Join(" ", config.Parameters.Select(p => p.Name)));
                Assert.Equal("F1 F1 F2", string.Join(" ", config.Parameters.Take(3).Select(p => p.Folder)));
                ParameterConfig x = config.Parameters[3];
                Assert.Equal("From the solution", x.Description);
                Assert.Equal(7, x.DataType);
                Assert.Null(x.Folder);
                // X did not come from the repository config, so it carries the NEW flag.
                Assert.Equal(ParameterFlag.NEW, x.IsChanged & ParameterFlag.NEW);
                // Y is described nowhere, so its description falls back to its name.
                Assert.Equal("Y", config.Parameters[4].Description);
                // UsedBy is 1 for A, X and Y, which the one document lists, and 0 for B and C,
                // which no document lists.
                Assert.Equal(new[] { 1, 0, 0, 1, 1 }, config.Parameters.Select(p => p.UsedBy));
            }
        }

        [Fact]
        public void OpeningAsPdfWritesTheDocumentWithPanelValuesToTheWorkingFolder()
        {
            string folder = Host.Repository("<Connection Type=\"5\" Server=\"\" />", Params);
            Host.Doc(Path.Combine(folder, "Solutions", "Sales.i3egl"), "Sales", DocParams);
            AppConfig config = Host.Config(folder);
            using (var form = new HostForm(config, new AppCommandLineParam()))
            {
                // ReportingPlus is set to /bin/true, a command that exits at once with success.
                config.ReportingPlus = "/bin/true";
                form.ReloadParameters();
                Host.Tree(form).CurrentNode = Host.Item(Host.Tree(form).Root, "Sales");
                using (Host.Unattended<Form>())
                    Host.Call(form, "Ribbon_ActionClick", null, "04AsPDF");
            }
            // The working folder (.\Temp by default) did not exist before.
            string written = Directory.GetFiles(Path.Combine(folder, "Temp"), "Tmp*.i3egl").Single();
            ExternalFormatedDocument opened;
            using (var stream = File.OpenRead(written))
                opened = new ExternalFormatedDocument(stream);
            Assert.Equal(4, opened.DoumentType);
            // Region's start value "N, S" is written as one id per line.
            Assert.Equal("N\nS", opened.Parameters.GetValue("Region"));
            Assert.Equal("2024", opened.Parameters.GetValue("Year"));
            Assert.Equal("Sales", opened.Parameters.GetValue("ReportTitle"));
            // Each condition is written as Description, a colon and the captions, followed by
            // three spaces.
            Assert.Equal("Region: North, South   Year: 2024   ", opened.Parameters.GetValue("ConditionDescription"));
        }
    }
}
