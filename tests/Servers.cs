/*
 * Starts helper server processes built in the repository's stubs folder, a SQL Server endpoint
 * under dotnet and a data space engine under mono. Each process must print its ready text before
 * the test connects, and is killed in a finally block. The SQL test fills the database over
 * SqlClient and checks that a document's security query decides whether an unattended run
 * succeeds. The engine tests load a cube document that points at the engine by URL and token, send
 * an addition and read it back, and check the error texts when nothing listens.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Text;
using InForum.Document.Template.ExternalFormatedDocument;
using Xunit;

namespace ReportingPlus.Tests
{
    /// <summary>
    /// Jobs that talk to servers: the SQL Server and data space engine stand-ins, started by the
    /// test on a free port of 127.0.0.1 and stopped after it.
    /// </summary>
    public class Servers
    {
        /// <summary>
        /// Four levels above Run.Bin; the helper server builds are found under its stubs folder.
        /// </summary>
        private static string Repository { get { return Path.GetFullPath(Path.Combine(Run.Bin, "..", "..", "..", "..")); } }

        private static Process Start(string file, string arguments, string ready)
        {
            // Standard output is redirected so the ready text can be awaited: lines are read until
            // one contains it or the stream ends, and the process is returned in both cases.
            var p = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            string line;
            while ((line = p.StandardOutput.ReadLine()) != null && !line.Contains(ready))
            {
            }
            return p;
        }

        private static void Stop(Process p)
        {
            // Kills only a process still running, then waits for its exit before disposing it.
            if (!p.HasExited)
                p.Kill();
            p.WaitForExit();
            p.Dispose();
        }

        [Fact]
        public void SecurityQueryDecidesWhetherTheSqlServerDocumentOpens()
        {
            string folder = Run.NewFolder(), output;
            int port = Docs.FreePort();
            Process server = Start("dotnet", "\"" + Path.Combine(Repository, "stubs", "SqlServer", "bin", "Debug", "net10.0", "SqlServer.dll") + "\" " + port + " \"" + Path.Combine(folder, "shop.sqlite") + "\"", "127.0.0.1");
            try
            {
                // SqlClient takes host and port as Server=host,port.
                string connection = "Server=127.0.0.1," + port + ";Database=shop;User Id=sa;Password=x";
                using (var db = new SqlConnection(connection))
                {
                    db.Open();
                    // allowed lists the document names the security query admits.
                    new SqlCommand("CREATE TABLE sales (region TEXT, product TEXT, amount REAL); CREATE TABLE allowed (name TEXT)", db).ExecuteNonQuery();
                    new SqlCommand("INSERT INTO sales VALUES ('North', 'Apples', 120), ('South', 'Pears', 80); INSERT INTO allowed VALUES ('Secured')", db).ExecuteNonQuery();
                }
                // {DocumentName} is filled with the opened document's name, so the count is 1 for
                // Secured and 0 for Refused; the query is carried in the connection text after
                // Security=.
                string query = "SELECT count(*) FROM allowed WHERE name = '{DocumentName}'";
                string source = "<Source Type=\"2\" Connection=\"" + connection + ";Security=" + query + "\"><Definition>SELECT region AS Region, product AS Product, amount AS Sales FROM sales</Definition></Source>";
                string secured = Docs.Write(folder, "Secured", "T-sql", source);
                string refused = Docs.Write(folder, "Refused", "T-sql", source);

                // Both documents share one source and differ only in name, so the exit codes 0 and
                // 255 come from the security query.
                Assert.Equal(0, Run.ReportingPlus(folder, out output, "/o", secured, Path.Combine(folder, "secured.csv")));
                Assert.Contains("North;Apples;120", File.ReadAllText(Path.Combine(folder, "secured.csv")));
                Assert.Equal(255, Run.ReportingPlus(folder, out output, "/o", refused, Path.Combine(folder, "refused.csv")));
                Assert.Contains("Refused", output);
                Assert.False(File.Exists(Path.Combine(folder, "refused.csv")));
            }
            finally
            {
                Stop(server);
            }
        }

        private static ExternalFormatedDocument Repositorydocument(string folder, int port)
        {
            string file = Docs.Write(folder, "Stock", "T-engine");
            // Turns the written report into a cube, type 11, served by the engine at DSEngine.asmx
            // on the given port under the token stock; the document is parsed from the changed
            // text, and the file on disk is left as written.
            string text = File.ReadAllText(file).Replace("DocumentType=\"10\"", "DocumentType=\"11\" Engine=\"http://127.0.0.1:" + port + "/DSEngine.asmx\" Token=\"stock\"");
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(text)))
                return new ExternalFormatedDocument(stream);
        }

        [Fact]
        public void AdditionsSentToTheEngineAreReadBackOnReload()
        {
            string folder = Run.NewFolder();
            int port = Docs.FreePort();
            Process engine = Start("mono", "\"" + Path.Combine(Repository, "stubs", "DSEngineServer", "bin", "Debug", "net48", "DSEngineServer.exe") + "\" " + port + " \"" + folder + "\"", "listening");
            try
            {
                // Built directly from the document, with no window, and loaded by calling
                // ProcessingMethod; the asserts read its results as soon as that call returns.
                var control = new ThreadedControl(Repositorydocument(folder, port), null);
                control.ProcessingMethod();
                Assert.Null(control.ProcessingErrorTrace(true));
                Assert.True(control.SaveToRepository);
                Assert.Equal(3, control.CloneDataSpace().Measures[0].Rows);
                control.Document.SerializedAdditionalData = Encoding.UTF8.GetBytes("check the plums");
                // PutAddition returns null when the engine accepts the addition, and error text
                // otherwise, as the last test shows.
                Assert.Null(control.PutAddition());

                // A fresh document and control must read the stored addition back from the engine.
                var reloaded = new ThreadedControl(Repositorydocument(folder, port), null);
                reloaded.ProcessingMethod();
                Assert.Equal("check the plums", Encoding.UTF8.GetString(reloaded.Document.SerializedAdditionalData));
            }
            finally
            {
                Stop(engine);
            }
        }

        [Fact]
        public void UnreachableEngineGivesAnErrorText()
        {
            // A free port with no engine listening: loading leaves an error trace, and PutAddition
            // returns a non-empty error text.
            var control = new ThreadedControl(Repositorydocument(Run.NewFolder(), Docs.FreePort()), null);
            control.ProcessingMethod();
            Assert.NotNull(control.ProcessingErrorTrace(true));
            Assert.False(string.IsNullOrEmpty(control.PutAddition()));
        }
    }
}
