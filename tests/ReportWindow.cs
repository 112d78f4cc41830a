/*
 * Runs ReportingPlus.exe through Run.ReportingPlus with command-line switches, then checks its
 * exit code, 0 on success and 255 on failure, its text output and the files it writes. Other tests
 * store trial dates in the current user's registry for LicenseProxy and the window, send mail to
 * an in-process SMTP listener, or open the window with Window.Open to check what it shows and how
 * closing tabs ends it. Each test writes its documents into a fresh folder from Run.NewFolder, so
 * runs share no files.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DomData.Controls;
using Microsoft.Win32;
using Xunit;

namespace ReportingPlus.Tests
{
    public class ReportWindow
    {
        [Fact]
        public void UnattendedRunWritesOutputNamedByMacros()
        {
            string folder = Run.NewFolder(), output;
            string doc = Docs.Write(folder, "Fruit", "T-unattended");
            // /o names the document and then the output. {Year} is filled from the /m pair Year
            // 2025 and {d} with today's date as yyyy-MM-dd, giving out <today> 2025.csv.
            Assert.Equal(0, Run.ReportingPlus(folder, out output, "/o", doc, Path.Combine(folder, "out {d} {Year}.csv"), "/m", "Year", "2025"));
            string csv = File.ReadAllText(Path.Combine(folder, "out " + DateTime.Now.ToString("yyyy-MM-dd") + " 2025.csv"));
            Assert.Contains("North;Apples;120", csv);
            Assert.Contains("South;Pears;80", csv);
        }

        [Fact]
        public void ListValueReachesTheOdbcSourceOfTheExample()
        {
            string folder = Run.NewFolder(), output;
            // The repository's example document reads through ODBC. The Region macro is the text
            // 'N', 'E', which the asserts expect to select the North and East rows and leave South
            // out.
            string doc = Path.Combine(Run.Bin, "..", "..", "..", "..", "example", "Solutions", "Sales", "Sales by region.i3egl");
            Assert.Equal(0, Run.ReportingPlus(folder, out output, "/o", doc, Path.Combine(folder, "out.csv"), "/m", "Year", "2025", "/m", "Region", "'N', 'E'"));
            string csv = File.ReadAllText(Path.Combine(folder, "out.csv"));
            Assert.Contains("North;Apples;120", csv);
            Assert.Contains("East;Pears;60", csv);
            Assert.DoesNotContain("South", csv);
        }

        [Fact]
        public void UnattendedRunOfMissingDocumentFails()
        {
            string folder = Run.NewFolder(), output;
            // A missing document exits with 255, names the file in the output and writes nothing.
            Assert.Equal(255, Run.ReportingPlus(folder, out output, "/o", Path.Combine(folder, "none.i3egl"), Path.Combine(folder, "out.csv")));
            Assert.Contains("none.i3egl", output);
            Assert.False(File.Exists(Path.Combine(folder, "out.csv")));
        }

        [Fact]
        public void ExecutedTaskWritesItsOutputAndLeavesNoWindow()
        {
            string folder = Run.NewFolder(), output;
            string task = Path.Combine(folder, "Fruit''Daily.i3skgl");
            // The task is a scheduler element of type 1 holding the output folder, the document
            // path in egl and Region as split column; /execute runs it under the name Daily. The
            // asserts expect Fruit''Daily to appear as Fruit Daily in the output names.
            File.WriteAllText(task, "<scheduler type=\"1\" folder=\"" + folder + "\"><egl>" + Docs.Write(folder, "Fruit", "T-execute") + "</egl><SplitColumn>Region</SplitColumn></scheduler>");
            Assert.Equal(0, Run.ReportingPlus(folder, out output, "/execute", task, "Daily"));
            // One file a value of the task's split column.
            Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine(folder, "Fruit Daily North.pdf")));
            Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine(folder, "Fruit Daily South.pdf")));
            // No unsplit file is written next to the per-region ones.
            Assert.False(File.Exists(Path.Combine(folder, "Fruit Daily.pdf")));
        }

        [Fact]
        public void UnattendedRunMailsTheOutput()
        {
            string folder = Run.NewFolder(), output;
            string doc = Docs.Write(folder, "Fruit", "T-mail");
            // Port 0 lets the system pick a free loopback port, which is read back from
            // LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var mail = new StringBuilder();
            // A one-connection SMTP server sends a 220 greeting and answers each command with 250.
            // DATA gets 354, message lines are gathered until a lone dot, which gets 250, and QUIT
            // gets 221. Every received line, headers and body included, goes into mail.
            var server = new Thread(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                using (var reader = new StreamReader(client.GetStream()))
                using (var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
                {
                    writer.WriteLine("220 localhost");
                    string line;
                    bool data = false;
                    while ((line = reader.ReadLine()) != null)
                    {
                        mail.AppendLine(line);
                        if (data)
                        {
                            if (line == ".")
                            {
                                data = false;
                                writer.WriteLine("250 queued");
                            }
                        }
                        else if (line.StartsWith("DATA"))
                        {
                            data = true;
                            writer.WriteLine("354 go on");
                        }
                        else if (line.StartsWith("QUIT"))
                        {
                            writer.WriteLine("221 bye");
                            break;
                        }
                        else
                            writer.WriteLine("250 ok");
                    }
                }
            });
            server.Start();
            // /s gives host and port joined by a comma, /f the sender, and /t two recipients
            // separated by ';'.
            int rc = Run.ReportingPlus(folder, out output, "/o", doc, Path.Combine(folder, "sent.csv"), "/s", "127.0.0.1," + port, "/f", "from@example.org", "/t", "a@example.org;b@example.org");
            // Waits at most 10 seconds for the session; stopping the listener afterwards releases
            // the port.
            server.Join(10000);
            listener.Stop();
            Assert.Equal(0, rc);
            string text = mail.ToString();
            // The second recipient, the document name as subject and the attached output's name
            // must all appear in the session text.
            Assert.Contains("RCPT TO:<b@example.org>", text);
            Assert.Contains("Subject: Fruit", text);
            Assert.Contains("sent.csv", text);
        }

        private static void StoreRightsDate(string vendor, int daysAgo)
        {
            // Stores a trial start daysAgo days back. The value is named by the vendor's hash in
            // hex and holds the 4 bytes of the whole-day OLE Automation date minus daysAgo;
            // daysAgo 30 stores a day number 30 below today's.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\I3EGL\Licenses"))
                k.SetValue(vendor.GetHashCode().ToString("X"), BitConverter.GetBytes((int)DateTime.UtcNow.ToOADate() - daysAgo), RegistryValueKind.Binary);
        }

        [Fact]
        public void RightsFollowTheStoredTrialDate()
        {
            // A new vendor name per run keeps dates stored by earlier runs from being read.
            string vendor = "T-rights-" + Guid.NewGuid().ToString("N");
            StoreRightsDate(vendor + "a", 3);
            StoreRightsDate(vendor + "b", 30);
            StoreRightsDate(vendor + "c", 90);
            var proxy = new LicenseProxy(Path.Combine(Run.Bin, "ReportingPlus.exe"));
            // Per the asserts, NotifyActivity answers 0, 1 and 2 for dates stored 3, 30 and 90
            // days back.
            Assert.Equal(0, proxy.NotifyActivity(vendor + "a", 10));
            Assert.Equal(1, proxy.NotifyActivity(vendor + "b", 10));
            Assert.Equal(2, proxy.NotifyActivity(vendor + "c", 16));
        }

        [Fact]
        public void ExpiredTrialStopsTheRun()
        {
            string folder = Run.NewFolder(), output;
            string vendor = "T-expired-" + Guid.NewGuid().ToString("N");
            // A date 61 days back must make the unattended run exit with 255 and name the vendor
            // without writing the output.
            StoreRightsDate(vendor, 61);
            string doc = Docs.Write(folder, "Fruit", vendor);
            Assert.Equal(255, Run.ReportingPlus(folder, out output, "/o", doc, Path.Combine(folder, "out.pdf")));
            Assert.Contains(vendor, output);
            Assert.False(File.Exists(Path.Combine(folder, "out.pdf")));
            // Two reports of the vendor opened together are both refused.
            using (MainForm form = Window.Open(doc, Docs.Write(folder, "Veg", vendor)))
                for (int index = 0; index < 2; index++)
                    Assert.Contains(vendor, Window.Report(form, index).ProcessingErrorTrace(true));
        }

        [Fact]
        public void WrittenReportFileOpensAsAReport()
        {
            string folder = Run.NewFolder(), output, written = Path.Combine(folder, "out.i3egl");
            // With an .i3egl name as output, /o writes a file that the window then opens as a
            // report holding the same data.
            Assert.Equal(0, Run.ReportingPlus(folder, out output, "/o", Docs.Write(folder, "Fruit", "T-written"), written));
            string text = File.ReadAllText(written);
            using (MainForm form = Window.Open(written))
            {
                Assert.Null(Window.Report(form).ProcessingErrorTrace(true));
                Assert.Equal(new[] { "Apples", "Pears", "Plums" }, Window.Report(form).CloneDataSpace().Measures[0].Columns[1].stringData);
            }
            // Opening the written file in the window leaves its text unchanged.
            Assert.Equal(text, File.ReadAllText(written));
        }

        [Fact]
        public void ClosingTabsRemovesReportsAndTheLastClosesTheWindow()
        {
            string folder = Run.NewFolder();
            string cube = Docs.Write(folder, "B", "T-tabs");
            // Type 11 makes the second document a cube, which the title shows as (Cube).
            File.WriteAllText(cube, File.ReadAllText(cube).Replace("DocumentType=\"10\"", "DocumentType=\"11\""));
            MainForm form = Window.Open(Docs.Write(folder, "A", "T-tabs"), cube);
            bool closed = false;
            form.FormClosed += delegate { closed = true; };
            TabPageControl tabs = Window.Tabs(form);
            Assert.Equal("A (Report) & B (Cube) - reporting plus", form.Text);
            // RemoveDocument takes the tab's page. With one tab left, the tab strip is hidden and
            // the title names only B.
            form.RemoveDocument(tabs.Tabs[0].Page);
            Assert.Equal(1, tabs.Tabs.Count);
            Assert.False(tabs.Visible);
            Assert.Equal("B (Cube) - reporting plus", form.Text);
            // The menu follows the report now shown: a cube has no templates but sends additions.
            Assert.False(Window.Item(form, 0, 0).Enabled);
            Assert.True(Window.Item(form, 0, 9).Enabled);
            // Removing the last page leaves no tabs and closes the form, which raises FormClosed.
            form.RemoveDocument(tabs.Tabs[0].Page);
            Assert.Equal(0, tabs.Tabs.Count);
            Assert.True(closed);
        }
    }
}
