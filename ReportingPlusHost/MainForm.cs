/*
 * Hosts a desktop browser for report documents: it builds a tree of solution files and other
 * documents from the configured folders, lets the user pick items and fill in parameters, then
 * rewrites the picked documents into a working folder and starts the program whose path
 * config.ReportingPlus holds. The config object is the shared state. The constructor and OnShown
 * set up its connection, ValidateParameters merges into it the parameters the tree items declare,
 * and ChangeDocument copies its values into each document before launch. Scheduled tasks are found
 * by file name in a Scheduler folder under the current directory and run through the same program
 * with an /execute switch. Dropped zip archives are checked, unpacked into the repository and
 * followed by a full reload. OnShown must follow the constructor, because only it connects,
 * applies the first filter and starts the version check on its own thread.
 */
using DomData.Controls;
using InForum.Document.Template.ExternalFormatedDocument;
using InForum.Resources;
using ReportingPlusHost.Controls;
using ReportingPlusHost.Ribbon;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using ResourceText = InForum.Resources.Text;

namespace ReportingPlusHost
{
    /// <summary>
    /// The navigator item's ImageIndex decides behaviour across the form. 0 marks a folder, and
    /// above 0 a document. 1 to 5 allow scheduling from the context menu, and 2 to 5 from the
    /// ribbon. Above 5, items are opened with Process.Start.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Clipboard format names checked on drag and drop. The first carries a string array of
        /// dropped file paths. The second carries the dropped content itself, which
        /// mainForm_DragDrop reads as a MemoryStream.
        /// </summary>
        private const string DROP_TYPE = "FileDrop";
        private const string DROP_TYPE_STREAM = "FileContents";

        /// <summary>
        /// Settings shared with the dialogs this form opens. Handlers change its connection, mail
        /// fields and parameter list in place, so later steps see those changes without rereading
        /// anything.
        /// </summary>
        private AppConfig config;

        private DomData.Controls.Splitter splitter;
        private ParameterEditor parameterEditor;
        private RPVersionChecker rpVersionChecker;
        private RibbonControl ribbon;
        private RibbonStatus ribbonStatus;
        private RibbonTasks ribbonTask;
        /// <summary>
        /// Last text applied by ApplyFilter. It starts null, which ApplyFilter treats like an empty
        /// filter, showing every item. Full reloads apply it again, so a search survives F5 and
        /// drops.
        /// </summary>
        private string filterFromRibbon;
        private ContextMenuStrip documentMenu;
        private ToolStripMenuItem schedulerItem;
        private ToolStripMenuItem runOnceItem;
        private TreeControl navigator;
        /// <summary>
        /// Combo shown as a pop-up menu under the ribbon's task drop-down button;
        /// openDropDown_Click refills it on each click from taskList.
        /// </summary>
        private ExCombo atrapaTasks;
        private Font boldFont;
        private Brush selectedBrush;
        private Image imgExpand;
        private Image imgCollapsed;

        /// <summary>
        /// Adds the Documents folder tree under root, depth first. A subfolder is merged with a
        /// same-named folder item already among root's children, so a folder present under both
        /// Solutions and Documents appears once with the contents of both. Every file is added
        /// whatever its extension, and each file item receives the navigator and the shared
        /// extensionMapper.
        /// </summary>
        private void ReadDocuments(TreeItem root, DirectoryInfo solutionDir)
        {
            foreach (var subDir in solutionDir.GetDirectories())
            {
                var folder = root.Child as SolutionItem;
                for (; folder != null; folder = folder.NextNode as SolutionItem)
                {
                    // Only folder items (ImageIndex 0) with exactly the same text match; when none
                    // does, folder ends the loop as null and a new item is added.
                    if (folder.ImageIndex == 0 && folder.Text == subDir.Name)
                        break;
                }
                if (folder == null)
                {
                    folder = new SolutionItem(subDir);
                    root.Add(folder);
                }
                ReadDocuments(folder, subDir);
            }

            foreach (var file in solutionDir.GetFiles("*.*"))
                root.Add(new SolutionItem(file, navigator, extensionMapper));
        }

        /// <summary>
        /// Adds the Solutions folder tree under root: one new item per subfolder, with no merging,
        /// and only files with the .i3egl extension. ReloadSolutions calls it before ReadDocuments,
        /// which is what lets ReadDocuments merge into these folders.
        /// </summary>
        private void ReadSolutions(TreeItem root, DirectoryInfo solutionDir)
        {
            foreach (var subDir in solutionDir.GetDirectories())
            {
                var folder = new SolutionItem(subDir);
                root.Add(folder);
                ReadSolutions(folder, subDir);
            }

            foreach (var file in solutionDir.GetFiles("*.i3egl"))
                root.Add(new SolutionItem(file));
        }

        /// <summary>
        /// Collects parameter definitions from every .config file below solutionDir. Subfolders are
        /// read before the folder's own files, and the first definition of a name is kept. A
        /// definition in a subfolder therefore wins over one in its parent, and one in an earlier
        /// subfolder wins over a later one. A file that fails to load is skipped silently.
        /// </summary>
        private void ReadConfigs(DirectoryInfo solutionDir, Dictionary<string, ParameterConfig> definitions)
        {
            foreach (var subDir in solutionDir.GetDirectories())
                ReadConfigs(subDir, definitions);

            foreach (var file in solutionDir.GetFiles("*.config"))
            {
                try
                {
                    var reader = new AppConfig(file.FullName, false);
                    foreach (var parameterDef in reader.Parameters)
                    {
                        if (!definitions.ContainsKey(parameterDef.Name))
                        {
                            // Detaches the definition from the file's AppConfig;
                            // ValidateParameters attaches the ones it keeps to the main config
                            // with SetConfig(config).
                            parameterDef.SetConfig(null);
                            definitions.Add(parameterDef.Name, parameterDef);
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// The same dictionary instance is handed to every document item built by ReadDocuments.
        /// </summary>
        private Dictionary<string, int> extensionMapper = new Dictionary<string, int>();
        /// <summary>
        /// Maps a document name (file name without extension) to the names of its scheduled tasks.
        /// ReloadTasks rebuilds it from file names of the form document''task.i3skgl.
        /// </summary>
        private Dictionary<string, List<string>> taskList = new Dictionary<string, List<string>>();

        /// <summary>
        /// Builds the whole layout and loads the tree. Connecting, checking parameters and applying
        /// the first filter are left to OnShown.
        /// </summary>
        internal MainForm(AppConfig config, AppCommandLineParam args)
        {
            this.config = config;
            // A connection key on the command line replaces the configured connection. The key is
            // looked up in the pool file named on the command line, or in DBConnection.config when
            // none is given.
            if (args.ConnectionKey != null)
            {
                config.ConnectionKey = args.ConnectionKey;
                var settingsConnections = new ConnectionPool(args.ConnectionPoolPath != null ? args.ConnectionPoolPath : "DBConnection.config");
                config.Connection = settingsConnections.Get(args.ConnectionKey);
            }
            // icons settings
            var appAssembly = Assembly.GetExecutingAssembly();
            // The location of the assembly that holds ReportingPlus.MainForm becomes
            // config.ReportingPlus, the program that ShowDocuments and RunTask start.
            var reportingPlusAssembly = Assembly.GetAssembly(typeof(ReportingPlus.MainForm));
            if (reportingPlusAssembly != null)
                config.ReportingPlus = reportingPlusAssembly.Location;

            // The language is switched before any localized text below is read, so captions come
            // out in the configured language.
            if (!string.IsNullOrEmpty(config.Language))
                ResourceText.SetCurrentLanguage(ResourceText.ResolveLanguage(config.Language), false);

            SuspendLayout();
            Text = "reporting plus Viewer " + (string.IsNullOrEmpty(config.AppName) ? string.Empty : config.AppName);
            Icon = Graphic.GetLocalIcon16(appAssembly, "nature.ico");
            Size = new Size(1000, 678);
            MinimumSize = new Size(640, 480);
            AllowDrop = true;
            DragEnter += mainForm_DragEnter;
            DragDrop += mainForm_DragDrop;

            // navigator
            navigator = new TreeControl();
            navigator.SetBounds(310, 36, 100, 200);
            navigator.ShowRoot = false;
            navigator.DrawLines = false;
            navigator.ExpandElementSize = 22;
            navigator.Dock = DockStyle.Fill;
            navigator.MultiSelect = true;
            navigator.MultiSelectMode = TreeControl.MultiSelectModeEnum.Separately;
            navigator.RowSize = 36;
            navigator.Indent = 28;
            navigator.MouseUp += new System.Windows.Forms.MouseEventHandler(navigator_MouseUp);
            navigator.ItemDoubleClick += new DomData.Controls.TreeControl.ItemDoubleClickDelegate(navigator_ItemDoubleClick);
            navigator.DrawItem += new DomData.Controls.TreeControl.TreeItemDrawDelegate(navigator_DrawItem);
            navigator.KeyDown += new System.Windows.Forms.KeyEventHandler(navigator_KeyDown);
            navigator.AfterSelectCurrent += new TreeControl.AfterSelectDelegate(navigator_AfterSelectCurrent);
            navigator.AfterChangedSelected += new TreeControl.AfterChangedSelectedDelegate(GetProperParameters);
            navigator.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
            boldFont = new System.Drawing.Font("Segoe UI Semibold", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
            selectedBrush = Brushes.LightSteelBlue;

            // The order of these images fixes the ImageIndex numbers tested across the form. Index
            // 0, the first added, is the image that marks folder items.
            navigator.Images = new ImageList() { ImageSize = new System.Drawing.Size(32, 32), ColorDepth = System.Windows.Forms.ColorDepth.Depth24Bit };
            navigator.Images.Images.Add(Graphic.GetLocalImage(appAssembly, "closed.png"));
            navigator.Images.Images.Add(Graphic.GetLocalImage(appAssembly, "open.png"));
            navigator.Images.Images.Add(Graphic.GetLocalImage(appAssembly, "cube.png"));
            navigator.Images.Images.Add(Graphic.GetLocalImage(appAssembly, "report.png"));
            navigator.Images.Images.Add(Graphic.GetLocalImage(appAssembly, "pdf.png"));
            navigator.Images.Images.Add(Graphic.GetLocalImage(appAssembly, "excel.png"));
            navigator.Images.Images.Add(Graphic.GetLocalIcon32(appAssembly, "nature.ico").ToBitmap());
            imgCollapsed = Graphic.GetLocalImage(appAssembly, "strzalka1.png");
            imgExpand = Graphic.GetLocalImage(appAssembly, "strzalka2.png");
            // documents from repository
            ReloadSolutions(false);
            // Windows Forms docks controls in reverse order of their index. The navigator, added
            // first, is docked last and fills whatever the ribbon, status bar, parameter editor
            // and splitter leave.
            Controls.Add(navigator);

            // ribbon
            ribbon = new RibbonControl();
            ribbon.BackColor = Color.White;
            ribbon.SetBounds(310, 0, 100, 99);
            ribbon.Dock = DockStyle.Top;
            ribbon.SearchChanged += new RibbonControl.EventMessageDelegate(Ribbon_SearchChanged);
            ribbon.ActionClick += new RibbonControl.EventMessageDelegate(Ribbon_ActionClick);
            // Starts disabled; navigator_AfterSelectCurrent enables it when a document with
            // ImageIndex 2 to 5 becomes current.
            ribbonTask = new RibbonTasks(ResourceText.GetLocal(appAssembly, "grpTask"), 0) { Enabled = false };
            ribbonTask.OpenTask.Click += manageScheduler_Click;
            ribbonTask.OpenDropDown.Click += openDropDown_Click;
            ribbon.Controls.Add(ribbonTask);
            ribbon.Settings(config.HasWriteAccess ? int.MaxValue : 0);

            // navigator's menu
            documentMenu = new ContextMenuStrip();
            documentMenu.Opening += documentMenu_Opening;
            // Each menu item's Tag holds the document type passed to ShowDocuments; -1 keeps each
            // document's own type.
            var menuItem = new ToolStripMenuItem(ResourceText.GetLocal(appAssembly, "ExportToDoc")) { Tag = -1 };
            menuItem.Click += new EventHandler(documentMenuItem_Click);
            documentMenu.Items.Add(menuItem);
            documentMenu.Items.Add(new ToolStripSeparator());
            menuItem = new ToolStripMenuItem(ResourceText.GetLocal(appAssembly, "OpenAsReport")) { Tag = (int)ExternalFormatedDocument.DocumentType.Report };
            menuItem.Click += new EventHandler(documentMenuItem_Click);
            menuItem.Image = Graphic.GetLocalImage(appAssembly, "doc16.png");
            documentMenu.Items.Add(menuItem);
            menuItem = new ToolStripMenuItem(ResourceText.GetLocal(appAssembly, "OpenAsCube")) { Tag = (int)ExternalFormatedDocument.DocumentType.Cube };
            menuItem.Click += new EventHandler(documentMenuItem_Click);
            menuItem.Image = Graphic.GetLocalImage(appAssembly, "cube16.png");
            documentMenu.Items.Add(menuItem);
            // 4 and 16 are the same numbers the ribbon actions "04AsPDF" and "16AsExcel" produce,
            // so the menu and the ribbon ask ShowDocuments for the same types.
            menuItem = new ToolStripMenuItem(ResourceText.GetLocal(appAssembly, "OpenAsPDF")) { Tag = 4 };
            menuItem.Click += new EventHandler(documentMenuItem_Click);
            menuItem.Image = Graphic.GetLocalImage(appAssembly, "pdf16.png");
            documentMenu.Items.Add(menuItem);

            menuItem = new ToolStripMenuItem(ResourceText.GetLocal(appAssembly, "OpenAsExcel")) { Tag = 16 };
            menuItem.Click += new EventHandler(documentMenuItem_Click);
            menuItem.Image = Graphic.GetLocalImage(appAssembly, "xls16.png");
            documentMenu.Items.Add(menuItem);

            documentMenu.Items.Add(new ToolStripSeparator());

            // scheduler
            schedulerItem = new ToolStripMenuItem(ResourceText.GetLocal(appAssembly, "addScheduler")) { Tag = -1 };
            schedulerItem.Click += new EventHandler(manageScheduler_Click);
            schedulerItem.Image = Graphic.GetLocalImage(appAssembly, "TaskSmall.png");
            documentMenu.Items.Add(schedulerItem);
            // Its drop-down is rebuilt by documentMenu_Opening from the current document's tasks.
            runOnceItem = new ToolStripMenuItem(ResourceText.GetLocal(appAssembly, "runTask"));
            runOnceItem.DropDownItemClicked += runOnceItem_DropDownItemClicked;
            documentMenu.Items.Add(runOnceItem);

            atrapaTasks = new ExCombo(navigator.Images);
            atrapaTasks.SelectionChangeCommitted += new EventHandler(atrapaTasks_SelectionChangeCommitted);

            // splitter
            splitter = new DomData.Controls.Splitter { BackColor = Color.White, Dock = DockStyle.Left };
            splitter.LocationChanged += Splitter_LocationChanged;
            splitter.SetBounds(300, 0, 7, 200);
            Controls.Add(splitter);

            // parameterEditor
            parameterEditor = new ParameterEditor(ResourceText.GetLocal(appAssembly, "PrmInfo")) { BackColor = Color.White, Dock = DockStyle.Left };
            parameterEditor.SetBounds(0, 0, 260, 200);
            Controls.Add(parameterEditor);

            // status
            ribbonStatus = new RibbonStatus { TextSettings = ResourceText.GetLocal(appAssembly, "LblSettings"), Dock = DockStyle.Bottom };
            ribbonStatus.SetBounds(0, 200, 200, 25);
            ribbonStatus.Click += new EventHandler(RibbonStatus_Click);
            Controls.Add(ribbonStatus);

            // Added last, so it is docked first and spans the full width at the top.
            Controls.Add(ribbon);
            ResumeLayout();
        }

        /// <summary>
        /// Runs the task picked from the pop-up list; the current navigator node supplies the
        /// document.
        /// </summary>
        private void atrapaTasks_SelectionChangeCommitted(object sender, EventArgs e)
        {
            var item = (sender as ComboBox).SelectedItem as ExComboItem;
            RunTask(item.TaskName);
        }

        private void runOnceItem_DropDownItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            // The clicked item's text is the task name, as filled in by documentMenu_Opening.
            RunTask(e.ClickedItem.Text);
        }

        /// <summary>
        /// Fills the pop-up with the current document's tasks in sorted order and shows it below
        /// the ribbon task button. With no current document nothing is shown. With no tasks, an
        /// empty pop-up appears, since the list was cleared first.
        /// </summary>
        private void openDropDown_Click(object sender, EventArgs e)
        {
            atrapaTasks.Items.Clear();
            var solution = navigator.CurrentNode as SolutionItem;
            if (solution == null)
                return;
            var docName = Path.GetFileNameWithoutExtension(solution.Path);
            // default menu
            List<string> tasks;
            // The assignment also enables or disables runOnceItem by whether tasks exist. Sort
            // orders the stored list in place, so taskList keeps it sorted.
            if (runOnceItem.Enabled = taskList.TryGetValue(docName, out tasks))
            {
                tasks.Sort();
                foreach (var task in tasks)
                    atrapaTasks.Items.Add(new ExComboItem(docName, task));
            }
            // The point is 4 pixels left of the task group's edge, level with the bottom of the
            // drop-down button, converted to screen coordinates.
            atrapaTasks.ShowAsMenu(ribbonTask.PointToScreen(new Point(-4, ribbonTask.OpenDropDown.Bottom)));
        }

        private void navigator_AfterSelectCurrent()
        {
            var solution = navigator.CurrentNode as SolutionItem;
            if (solution != null)
            {
                // The ribbon task group is enabled for ImageIndex 2 to 5 only. Its drop-down is
                // enabled only when taskList has an entry for the document's file name without
                // extension.
                ribbonTask.Enabled = solution.ImageIndex > 1 && solution.ImageIndex <= 5;
                ribbonTask.OpenDropDown.Enabled = taskList.ContainsKey(Path.GetFileNameWithoutExtension(solution.Path));
            }
        }

        /// <summary>
        /// Prepares the context menu for the current node. Items with ImageIndex above 5 get
        /// neither scheduling nor the run-once list. Otherwise the run-once submenu is enabled when
        /// tasks exist and is rebuilt from them in sorted order. When no tasks exist it is disabled
        /// and its earlier items are left as they were.
        /// </summary>
        private void documentMenu_Opening(object sender, CancelEventArgs e)
        {
            var solution = navigator.CurrentNode as SolutionItem;
            if (solution != null)
            {
                schedulerItem.Enabled = solution.ImageIndex <= 5;
                if (solution.ImageIndex > 5)
                {
                    runOnceItem.Enabled = false;
                    return;
                }

                var docName = Path.GetFileNameWithoutExtension(solution.Path);
                // default menu
                List<string> tasks;
                if (runOnceItem.Enabled = taskList.TryGetValue(docName, out tasks))
                {
                    tasks.Sort();
                    runOnceItem.DropDownItems.Clear();
                    foreach (var task in tasks)
                        runOnceItem.DropDownItems.Add(new ToolStripMenuItem(task));
                }
            }
        }

        /// <summary>
        /// Starts config.ReportingPlus on the task file of the current document. For a document
        /// ...\Sales.i3egl and task Monthly the arguments are /execute "&lt;current
        /// directory&gt;\Scheduler\Sales''Monthly.i3skgl" "Monthly". That file name is the same
        /// pattern ReloadTasks splits into document and task.
        /// </summary>
        private void RunTask(string taskName)
        {
            var solution = navigator.CurrentNode as SolutionItem;
            if (solution != null)
            {
                var proc = new Process();
                // Without this Exited is never raised; process_Exited then reads the task name
                // back from the arguments.
                proc.EnableRaisingEvents = true;
                proc.StartInfo.FileName = config.ReportingPlus;
                proc.StartInfo.Arguments = "/execute \"" + Environment.CurrentDirectory + "\\Scheduler\\" + Path.GetFileNameWithoutExtension(solution.Path) + "''" + taskName + ".i3skgl\" \"" + taskName + "\"";
                proc.Exited += new EventHandler(process_Exited);
                proc.Start();
            }
        }

        /// <summary>
        /// Handles the end of a process started by RunTask. The task name is recovered from the
        /// process's start arguments rather than kept anywhere. The message shows it with the total
        /// processor time the process used.
        /// </summary>
        private void process_Exited(object sender, EventArgs e)
        {
            var procStartedFromButton = sender as Process;
            if (procStartedFromButton == null)
                return;
            // Looks for the end of the task file path followed by the quoted task name that
            // RunTask passes. The 9 skips the searched text but its last quote, so the name keeps
            // its quotes: "/execute \"x.i3skgl\" \"T\"" finds the text at position 11 and gives
            // "\"T\"". When the text is not found, pos falls back to 0, so the substring starts at 9.
            var pos = procStartedFromButton.StartInfo.Arguments.IndexOf(".i3skgl\" \"", StringComparison.Ordinal);
            if (pos < 0)
                pos = 0;
            var taskName = procStartedFromButton.StartInfo.Arguments.Substring(pos + 9);

            if (!string.IsNullOrEmpty(config.Language))
                ResourceText.SetCurrentLanguage(ResourceText.ResolveLanguage(config.Language), false);

            MessageBox.Show(ResourceText.GetLocal(Assembly.GetExecutingAssembly(), "taskResult", taskName, procStartedFromButton.TotalProcessorTime), 
                "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Compares a date published at the update address with the executable's last write time.
        /// When the published one is newer, it shows the update notice. OnShown runs it on its own
        /// thread, and any failure, from the network to a malformed date, ends in the empty catch.
        /// </summary>
        internal void CheckVersion()
        {
            try
            {
                // Default SSL/TLS protocol is usually too low. Need to enable TLS 1.2 explicit.
                int mask = 0;
                // ORs together every value the enum defines and sets the result, allowing every
                // protocol version the runtime knows.
                foreach (var value in Enum.GetValues(typeof(SecurityProtocolType)))
                    mask |= (int)value;
                ServicePointManager.SecurityProtocol = (SecurityProtocolType)mask;

                var url = "https://updates.example/wp-content/uploads/SetupInfo.txt";

                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Credentials = CredentialCache.DefaultCredentials;
                request.Proxy = WebRequest.GetSystemWebProxy();
                if (request.Proxy != null)
                    request.Proxy.Credentials = CredentialCache.DefaultCredentials;
                var response = (HttpWebResponse)request.GetResponse();
                Stream stream = response.GetResponseStream();
                var dateBuff = new byte[40];
                // A single Read of at most 40 bytes; only the first 10 are used.
                var bytesRead = stream.Read(dateBuff, 0, dateBuff.Length);
                stream.Close();
                // The first ten characters are read as a date. Characters 0 to 3 give the year, 5
                // and 6 the month, and 8 and 9 the day; characters 4 and 7 are skipped as
                // separators. Each digit is its byte minus the code of '0', and a result DateTime
                // rejects throws into the catch.
                if (bytesRead >= 10)
                {
                    var remoteVersion = new DateTime((dateBuff[0] - '0') * 1000 + (dateBuff[1] - '0') * 100 + (dateBuff[2] - '0') * 10 + (dateBuff[3] - '0'), (dateBuff[5] - '0') * 10 + (dateBuff[6] - '0'), (dateBuff[8] - '0') * 10 + (dateBuff[9] - '0'));
                    // With two days taken off, the notice appears only when the published date is
                    // more than two days after the executable was last written.
                    remoteVersion = remoteVersion.AddDays(-2);
                    var localVersion = File.GetLastWriteTime(Application.ExecutablePath);
                    // This runs off the UI thread, so the notice is added through Invoke on the
                    // form's thread.
                    if (remoteVersion > localVersion)
                        Invoke(new MethodInvoker(ShowVersionInfo));
                }
            }
            catch { }

        }

        /// <summary>
        /// Adds the version notice; OnLayout keeps it placed and removes it once IsAlive turns
        /// false.
        /// </summary>
        private void ShowVersionInfo()
        {
            rpVersionChecker = new RPVersionChecker();
            Controls.Add(rpVersionChecker);
            rpVersionChecker.IsAlive = true;
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);

            if (this.rpVersionChecker != null)
            {
                if (rpVersionChecker.IsAlive)
                {
                    // Only X is changed: the notice sits its own width plus 32 pixels from the
                    // form's right edge.
                    rpVersionChecker.SetBounds(Width - rpVersionChecker.Width - 32, 0, 0, 0, BoundsSpecified.X);
                }
                else
                {
                    // Once the notice is no longer alive, the next layout pass removes and
                    // disposes it. It also clears the field, so a later check can add a new one.
                    Controls.Remove(rpVersionChecker);
                    rpVersionChecker.Dispose();
                    rpVersionChecker = null;
                }
            }

        }

        /// <summary>
        /// Routes ribbon actions by their text. Document actions carry the type in their first two
        /// characters: "-1Open" gives -1, "10AsReport" 10, "11AsCube" 11, "04AsPDF" 4 and
        /// "16AsExcel" 16, which go to ShowDocuments. Unknown texts are ignored.
        /// </summary>
        private void Ribbon_ActionClick(object sender, string text)
        {
            switch (text)
            {
                case "DBSettings":
                    ReconnectApplication(true);
                    break;
                case "ParamSettings":
                    // Reuses the status bar handler, which ignores both arguments.
                    RibbonStatus_Click(null, null);
                    break;
                case "MailSettings":
                    RibbonMail_Click();
                    break;
                case "-1Open":
                case "10AsReport":
                case "11AsCube":
                case "04AsPDF":
                case "16AsExcel":
                    ShowDocuments(int.Parse(text.Substring(0, 2)));
                    break;
            }
        }

        /// <summary>
        /// Edits mail settings in a dialog and stores them both in config and in the application's
        /// XML config file. The dialog uses a string array in a fixed order: server, port, from,
        /// to, SSL as "1" or "0", user, password. A null result means cancel, and nothing changes.
        /// </summary>
        private void RibbonMail_Click()
        {
            var newSettings = MailSettings.Show(new string[] { config.MailServer, config.MailPort, config.MailFrom, config.MailTo, config.MailSSL ? "1" : "0", config.MailUser, config.MailPassword  });
            if (newSettings == null)
                return;
            try
            {
                var appPath = Application.ExecutablePath;
                // Uses ReportingPlusHost.config in the current directory when it exists. Otherwise
                // it takes the executable path with its last four characters replaced by .config.
                appPath = File.Exists(".\\ReportingPlusHost.config") ? ".\\ReportingPlusHost.config" : appPath.Substring(0, appPath.Length - 4) + ".config";
                var xmlConfig = new XmlDocument();
                xmlConfig.Load(appPath);
                // Without an applicationSettings element, nothing is saved and config keeps its
                // old values. Otherwise an Smtp element is created when missing.
                var root = xmlConfig.SelectSingleNode("configuration//applicationSettings");
                if (root == null)
                    return;
                var smtpSettings = root.SelectSingleNode("Smtp");
                if (smtpSettings == null)
                   root.AppendChild(smtpSettings = xmlConfig.CreateNode(XmlNodeType.Element, "Smtp", null));
                SetXmlAttribValue(smtpSettings, "Server", newSettings[0]);
                config.MailServer = newSettings[0];
                SetXmlAttribValue(smtpSettings, "Port", newSettings[1]);
                config.MailPort = newSettings[1];
                SetXmlAttribValue(smtpSettings, "From", newSettings[2]);
                config.MailFrom = newSettings[2];
                SetXmlAttribValue(smtpSettings, "To", newSettings[3]);
                config.MailTo = newSettings[3];
                SetXmlAttribValue(smtpSettings, "SSL", newSettings[4]);
                config.MailSSL = newSettings[4] == "1" ? true : false;
                // User and password are written through CryptString(true, ...), while config keeps
                // them as entered. A null value removes the attribute.
                SetXmlAttribValue(smtpSettings, "User", newSettings[5] != null ? InForum.Document.Template.ExternalFormatedDocument.ExternalSource.CryptString(true, newSettings[5]) : null);
                config.MailUser = newSettings[5];
                SetXmlAttribValue(smtpSettings, "Password", newSettings[6] != null ? InForum.Document.Template.ExternalFormatedDocument.ExternalSource.CryptString(true, newSettings[6]) : null);
                config.MailPassword = newSettings[6];
                // A failure from loading to saving is shown in a message box. Fields already
                // copied into config before the failure keep their new values.
                HelperLibrary.SaveXmlDocument(xmlConfig, appPath);
            }
            catch (Exception error)
            {
                MessageBox.Show(error.Message, error.Source, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

        }

        /// <summary>
        /// Sets attribute attribName on root, creating it when absent. A null value removes the
        /// attribute instead, even one just created here.
        /// </summary>
        private void SetXmlAttribValue(XmlNode root, string attribName, string value)
        {
            var attribute = root.Attributes[attribName];
            if (attribute == null)
                attribute = root.Attributes.Append(root.OwnerDocument.CreateAttribute(attribName));
            if (value == null)
            {
                root.Attributes.Remove(attribute);
                return;
            }
            attribute.Value = value;
        }

        private void Ribbon_SearchChanged(object sender, string text)
        {
            // Only a text that differs from the applied filter triggers a new filter pass.
            if (text != filterFromRibbon)
            {
                ApplyFilter(text);
                navigator.Refresh();
            }
        }

        /// <summary>
        /// Opens the parameter configuration dialog, for users with write access only. Pending
        /// editor values are applied first so the dialog sees them. Afterwards parameters are
        /// reloaded and the current filter is applied again, which also refreshes the active
        /// parameters.
        /// </summary>
        private void RibbonStatus_Click(object sender, EventArgs e)
        {
            if (config == null || !config.HasWriteAccess)
                return;
            parameterEditor.ApplyParameters(true);
            ParamForm.EditParameterConfig(config);
            ReloadParameters();
            ApplyFilter(filterFromRibbon);
        }

        /// <summary>
        /// Passes the splitter's left edge, which is the width of the parameter editor docked to
        /// its left, to the status bar as SplitWidth.
        /// </summary>
        private void Splitter_LocationChanged(object sender, EventArgs e)
        {
            // The splitter is positioned in the constructor before the status bar exists, so this
            // handler can run while ribbonStatus is still null.
            if (ribbonStatus != null)
                ribbonStatus.SplitWidth = splitter.Left;
        }

        /// <summary>
        /// Unpacks a dropped zip archive. All entry names are read first. If any starts with
        /// Solutions/, the archive is extracted into the current directory; otherwise it goes into
        /// the configured Solutions folder. Every entry must resolve inside that target before
        /// anything is extracted, so one bad entry stops the whole archive. Any error, including an
        /// unreadable archive, ends in a warning naming the file.
        /// </summary>
        private void DecompressionPlacement(string fileName)
        {
            string repository;
            try
            {
                var zipFile = new ICSharpCode.SharpZipLib.Zip.ZipFile(fileName);
                var withSub = false;
                var entryNames = new List<string>();
                var list = zipFile.GetEnumerator();
                list.Reset();
                while (list.MoveNext())
                {
                    if (list.Current == null)
                        continue;
                    var entryName = list.Current.ToString();
                    entryNames.Add(entryName);
                    if (entryName.StartsWith("Solutions/", StringComparison.OrdinalIgnoreCase))
                        withSub = true;
                }
                zipFile.Close();

                repository = withSub ? string.Empty : config.Solutions;

                // An empty repository, from the Solutions/ case or an empty config.Solutions,
                // resolves to the current directory.
                var targetDir = Path.GetFullPath(string.IsNullOrEmpty(repository) ? "." : repository);
                foreach (var entryName in entryNames)
                {
                    if (!IsInsideFolder(targetDir, entryName))
                        throw new InvalidDataException("Entry path is outside the target folder: " + entryName);
                }

                var fastZip = new ICSharpCode.SharpZipLib.Zip.FastZip();
                fastZip.ExtractZip(fileName, targetDir, null);

            }
            catch (Exception error)
            {
                MessageBox.Show("Incorrect file " + fileName + "\n" + error.Message, string.Empty, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

        }

        private static bool IsInsideFolder(string baseDir, string entryName)
        {
            // Both paths end with a separator before the prefix test. With base C:\Rep, entry
            // a.txt gives C:\Rep\a.txt\ and passes, while ..\Report\a.txt gives C:\Report\a.txt\
            // and fails, although C:\Report starts with C:\Rep. GetFullPath collapses .. segments
            // before the test, and the comparison ignores case.
            var root = baseDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var target = Path.GetFullPath(Path.Combine(root, entryName));
            target = target.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return target.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Handles either dropped file paths, each unpacked by DecompressionPlacement, or dropped
        /// content. Dropped content is written to a temporary file, unpacked and deleted. The tree,
        /// tasks and parameters are then reloaded, even when unpacking failed.
        /// </summary>
        private void mainForm_DragDrop(object sender, DragEventArgs e)
        {
            if (e.Data == null)
                return;
            if (e.Data.GetDataPresent(DROP_TYPE))
            {
                // Null when the data is not a string array; then nothing is unpacked or reloaded.
                var solution = e.Data.GetData(DROP_TYPE) as string[];
                if (solution == null)
                    return;
                foreach (var fileName in solution)
                    DecompressionPlacement(fileName);
            }
            else if (e.Data.GetDataPresent(DROP_TYPE_STREAM))
            {
                string tempName = null;
                try
                {
                    tempName = Path.GetTempFileName();
                    // A payload that is not a MemoryStream leaves stream null; the exception that
                    // follows is caught below and shown.
                    var stream = e.Data.GetData(DROP_TYPE_STREAM) as MemoryStream;
                    var bytes = stream.ToArray();
                    using (var streamFile = File.OpenWrite(tempName))
                        streamFile.Write(bytes, 0, bytes.Length);

                    DecompressionPlacement(tempName);
                }
                catch (Exception error)
                {
                    MessageBox.Show(error.Message, error.Source, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    // The temporary file is deleted even when writing or unpacking failed.
                    if (tempName != null)
                        File.Delete(tempName);
                }

            }
            ReloadSolutions(true);
        }

        private void mainForm_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data == null) return;
            // Only the two formats mainForm_DragDrop can handle are accepted, as a copy.
            if (e.Data.GetDataPresent(DROP_TYPE) || e.Data.GetDataPresent(DROP_TYPE_STREAM))
                e.Effect = DragDropEffects.Copy;
        }

        /// <summary>
        /// Rebuilds the navigator from the Solutions folder and then the Documents folder, an order
        /// that lets ReadDocuments merge same-named folders. It then sorts the tree and rereads the
        /// scheduled tasks. With fullLoad, parameters are revalidated and the current filter
        /// applied again, which also picks a current node. The constructor passes false, because
        /// OnShown does both later.
        /// </summary>
        private void ReloadSolutions(bool fullLoad)
        {
            Cursor = Cursors.WaitCursor;
            navigator.Root.Clear();
            if (Directory.Exists(config.Solutions))
                ReadSolutions(navigator.Root, new DirectoryInfo(config.Solutions));
            if (Directory.Exists(config.Documents))
                ReadDocuments(navigator.Root, new DirectoryInfo(config.Documents));
            navigator.Root.BinarySort(true);
            ReloadTasks();
            if (fullLoad)
            {
                ReloadParameters();
                ApplyFilter(filterFromRibbon);
            }
            Cursor = Cursors.Default;
        }

        /// <summary>
        /// Merges the parameters used by the tree into config, loads them into the editor and
        /// updates the status bar and splitter.
        /// </summary>
        internal void ReloadParameters()
        {
            ValidateParameters();
            parameterEditor.LoadParameters(config);
            // The status function is -1 without write access, 1 when the editor reports new
            // parameters and 0 otherwise.
            ribbonStatus.TextFunction = config.HasWriteAccess ? parameterEditor.NewParameters > 0 ? 1 : 0 : -1;
            // With two or fewer controls in the editor, the splitter's split control is hidden.
            if (parameterEditor.Controls.Count <= 2)
                splitter.SplitControlVisible = false;
        }

        /// <summary>
        /// Rebuilds taskList from the .i3skgl files in the Scheduler folder of the current
        /// directory. Each name without extension is split at its first pair of single quotes:
        /// Sales''Monthly gives document Sales and task Monthly. A name without the pair is
        /// ignored. A missing folder leaves the list empty and shows a notice on every reload.
        /// </summary>
        private void ReloadTasks()
        {
            taskList.Clear();
            var taskFolder = Environment.CurrentDirectory + "\\Scheduler\\";
            if (Directory.Exists(taskFolder))
            {
                var schedulerFiles = Directory.GetFiles(taskFolder, "*.i3skgl");
                foreach (var fileName in schedulerFiles)
                {
                    var fileNameWithoutPath = Path.GetFileNameWithoutExtension(fileName);
                    var pos = fileNameWithoutPath.IndexOf("''", StringComparison.Ordinal);

                    if (pos >= 0)
                    {
                        List<string> taskNames;
                        if (!taskList.TryGetValue(fileNameWithoutPath.Substring(0, pos), out taskNames))
                            taskList.Add(fileNameWithoutPath.Substring(0, pos), taskNames = new List<string>());
                        // pos + 2 skips both quotes; anything after them, further quotes included,
                        // is the task name.
                        taskNames.Add(fileNameWithoutPath.Substring(pos + 2));
                    }
                }
            }
            else
                MessageBox.Show("Folder 'Scheduler' does not exist.\nPlease check the repository.", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Hides a folder whose children are all hidden, and a folder with no children at all.
        /// Subfolders (ImageIndex 0) are processed before they are counted, so a folder holding
        /// only folders that end up hidden is hidden as well.
        /// </summary>
        private void ClearFolders(TreeItem root)
        {
            var count = 0;
            for (var subItem = root.Child; subItem != null; subItem = subItem.NextNode)
            {
                if (subItem.ImageIndex == 0)
                    ClearFolders(subItem);
                if (!subItem.Hidden)
                    ++count;
            }
            root.Hidden = count == 0;
        }

        /// <summary>
        /// Shows only documents whose text or description contains the filter, ignoring case, and
        /// hides folders left with nothing visible. An empty or null filter shows everything. When
        /// the current node is then missing or hidden, the first visible document reached from the
        /// root's first child through NextNode becomes current, or none does. Afterwards the active
        /// parameters are recalculated.
        /// </summary>
        private void ApplyFilter(string filter)
        {
            if (string.IsNullOrEmpty(filter))
            {
                for (var current = navigator.Root; current != null; current = current.NextSibling)
                    current.Hidden = false;
            }
            else
            {
                for (var current = navigator.Root; current != null; current = current.NextSibling)
                {
                    var solution = current as SolutionItem;
                    bool show = false;
                    // Folders (ImageIndex 0) and items that are not SolutionItem stay shown here;
                    // ClearFolders then hides folders with nothing visible inside.
                    if (solution != null && solution.ImageIndex > 0)
                    {
                        if (solution.Text.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                            show = true;
                        if (solution.Description.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                            show = true;
                    }
                    else
                        show = true;
                    current.Hidden = !show;
                }
                ClearFolders(navigator.Root);
            }
            filterFromRibbon = filter;

            if (navigator.CurrentNode == null || navigator.CurrentNode.Hidden)
            {
                navigator.CurrentNode = null;
                for (var current = navigator.Root.Child; current != null; current = current.NextNode)
                {
                    if (current.ImageIndex > 0 && !current.Hidden)
                    {
                        navigator.CurrentNode = current;
                        break;
                    }
                }
            }
            GetProperParameters(null);
            navigator.Refresh();
        }

        /// <summary>
        /// Adds to list every parameter named by items below root. An item whose ImageExpandedIndex
        /// is 1 is descended into instead of having its own parameters read. ValidateParameters
        /// uses this to find the names used anywhere in the tree.
        /// </summary>
        private void CollectParameters(TreeItem root, HashSet<string> list)
        {
            for (root = root.Child; root != null; root = root.NextNode)
            {
                var solution = root as SolutionItem;
                if (solution != null)
                {
                    if (solution.ImageExpandedIndex == 1)
                        CollectParameters(root, list);
                    else if (solution.Parameters != null)
                    {
                        foreach (var param in solution.Parameters)
                        {
                            if (!list.Contains(param))
                                list.Add(param);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Counts, for each parameter name, how many items declare it, walking from root through
        /// NextSibling. An item that lists a name twice counts twice. ValidateParameters stores the
        /// counts in UsedBy.
        /// </summary>
        private Dictionary<string, int> CollectParameters(TreeItem root)
        {
            var list = new Dictionary<string, int>();
            for (; root != null; root = root.NextSibling)
            {
                var solution = root as SolutionItem;
                if (solution != null)
                {
                    if (solution.Parameters != null)
                    {
                        foreach (var param in solution.Parameters)
                        {
                            if (!list.ContainsKey(param))
                                list.Add(param, 1);
                            else
                                ++list[param];
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Collects the parameters of the selected items, including those inside selected folders,
        /// and has the editor activate them. It serves as the navigator's selection-change handler
        /// and is also called directly with a null sender.
        /// </summary>
        private void GetProperParameters(object sender)
        {
            var list = new HashSet<string>();
            foreach (TreeItem item in navigator.SelectedItems())
            {
                var selected = item as SolutionItem;
                if (selected != null)
                {
                    // A selected item with ImageExpandedIndex 1 contributes its children's
                    // parameters and, below, its own.
                    if (selected.ImageExpandedIndex == 1)
                        CollectParameters(selected, list);
                    if (selected.Parameters != null)
                        foreach (var parameter in selected.Parameters)
                            if (!list.Contains(parameter))
                                list.Add(parameter);
                }
            }
            // The handler is attached before parameterEditor is created, so it may run while the
            // field is still null.
            if (parameterEditor != null)
                parameterEditor.ActivateParameters(list);
        }

        private void documentMenuItem_Click(object sender, EventArgs e)
        {
            var mnu = sender as ToolStripMenuItem;
            if (mnu == null)
                return;
            // Tag is the int type set when the menu was built.
            ShowDocuments((int)mnu.Tag);
        }

        /// <summary>
        /// Tests the configured connection by running an empty source definition for a single row.
        /// It succeeds only when there is neither a SourceError nor an exception; otherwise the
        /// message is shown and false returned.
        /// </summary>
        private bool CheckConnection()
        {
            string result;
            try
            {
                var sourceData = new InForum.Document.Template.ExternalDataSpace.ExternalSource() { Type = (InForum.Document.Template.ExternalDataSpace.ExternalSource.SourceType)config.Connection.ConnectionType, SourceConnection = config.Connection.CreateConnectionString(), SourceDefinition = string.Empty };
                sourceData.GetData(CommandBehavior.SingleRow);
                result = sourceData.SourceError;
            }
            catch (Exception error)
            {
                result = error.Message;
            }
            if (result != null)
                MessageBox.Show(result, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return result == null;
        }

        /// <summary>
        /// Brings config.Parameters in line with the tree in three steps. Names used in the tree
        /// but missing from config are taken from a definition in the Solutions .config files when
        /// one exists, or created with the name as description, and marked NEW. Next, parameters
        /// sharing a Folder are moved together at the group's first position. Finally each
        /// parameter's UsedBy is set to the number of items declaring it.
        /// </summary>
        private void ValidateParameters()
        {
            var solutionParams = new HashSet<string>();
            CollectParameters(navigator.Root, solutionParams);
            // Names config already has are dropped from the set; what remains is used by the tree
            // but unknown to config.
            foreach (var cfg in config.Parameters)
            {
                if (solutionParams.Contains(cfg.Name))
                    solutionParams.Remove(cfg.Name);
            }
            if (solutionParams.Count > 0)
            {
                var localParams = new Dictionary<string, ParameterConfig>();
                if (Directory.Exists(config.Solutions))
                    ReadConfigs(new DirectoryInfo(config.Solutions), localParams);
                foreach (var localParam in localParams)
                {
                    if (solutionParams.Contains(localParam.Key))
                    {
                        var param = localParam.Value;
                        param.SetConfig(config);
                        param.IsChanged = ParameterFlag.NEW;
                        config.Parameters.Add(param);
                        solutionParams.Remove(localParam.Key);
                    }
                }

                // Names found in no .config file are added with the name as their description.
                foreach (var name in solutionParams)
                    config.Parameters.Add(new ParameterConfig(config) { Description = name, Name = name, IsChanged = ParameterFlag.NEW });
            }

            // folders maps a folder name to a slot in foldersIndex, and each slot holds the list
            // position of that folder's last parameter placed so far. For [A f1, B f2, C f1], at C
            // the f1 slot holds 0 and 0 + 1 < 2. So slots at or after 0 go up by one (f1 to 1, f2
            // to 2), and C moves from 2 to 1, giving [A, C, B].
            var folders = new Dictionary<string, int>();
            var foldersIndex = new List<int>();
            for (int cfgIndex = 0; cfgIndex < config.Parameters.Count; ++cfgIndex)
            {
                var cfg = config.Parameters[cfgIndex];
                if (!string.IsNullOrEmpty(cfg.Folder))
                {

                    int folderIndex;
                    if (folders.TryGetValue(cfg.Folder, out folderIndex))
                    {
                        int foundLink = foldersIndex[folderIndex];
                        // When cfg is not adjacent to its group, the insert at foundLink + 1
                        // pushes down every recorded position from foundLink + 1 to cfgIndex - 1.
                        // The group's own slot becomes foundLink + 1, where cfg lands.
                        if (foundLink + 1 < cfgIndex)
                        {
                            for (int workCfgLocation = 0; workCfgLocation < foldersIndex.Count; ++workCfgLocation )
                            {
                                if (foldersIndex[workCfgLocation] >= foundLink)
                                    ++foldersIndex[workCfgLocation];
                            }
                            config.Parameters.RemoveAt(cfgIndex);
                            config.Parameters.Insert(foundLink + 1, cfg);
                        }
                        else
                            foldersIndex[folderIndex] = cfgIndex;

                    }
                    else
                    {
                        folders.Add(cfg.Folder, foldersIndex.Count);
                        foldersIndex.Add(cfgIndex);
                    }

                }
            }

            // Counting starts at the root's first child; parameters no item uses get 0.
            var usedBy = CollectParameters(navigator.Root.Child);
            foreach (var cfg in config.Parameters)
                cfg.UsedBy = usedBy.ContainsKey(cfg.Name) ? usedBy[cfg.Name] : 0;
        }

        /// <summary>
        /// Connects, retrying until the connection test passes or the user cancels the login.
        /// result stays -1 while retrying, becomes 0 on success and 1 on cancel. On cancel, the
        /// connection cloned at entry is restored. Either way the status text, parameters and
        /// active parameters are refreshed.
        /// </summary>
        private void ReconnectApplication(bool showLogin)
        {
            var savedConnection = config.Connection.Clone();
            int result = -1;
            while (result < 0)
            {
                bool nextStep = true;
                // The login is forced when showLogin asks for it, or when a user is set but the
                // user name or password is empty; a null User never forces it.
                bool emptyPassword = config.Connection.User != null && (string.IsNullOrEmpty(config.Connection.User) || string.IsNullOrEmpty(config.Connection.Password));
                if (showLogin | emptyPassword)
                    nextStep = LoginForm.Login(config);
                if (nextStep)
                {
                    if (!CheckConnection())
                    {
                        result = -1;
                        showLogin = true;
                        // After a failed test, the password is cleared and the next pass always
                        // shows the login.
                        config.Connection.Password = string.Empty;
                    }
                    else
                        result = 0;
                }
                else
                    result = 1;
            }
            // Only a connection that passed the test gets its secure connection string built.
            // ChangeDocument and OnShown test that string.
            if (result == 0)
                config.Connection.SecureConnectionString = config.Connection.CreateSecureConnectionString();
            else
                config.Connection = savedConnection;
            ribbonStatus.TextConnection = config.Connection.CreateConnectionDescription();
            ReloadParameters();
            GetProperParameters(null);
        }

        /// <summary>
        /// Finishes start-up once the window is visible. It connects when a connection is
        /// configured. It closes the form with a notice when there is none, or when a connection
        /// key was given but no secure connection string is set afterwards. Otherwise it applies
        /// the first filter and, unless config.CheckVersion is "0", starts the version check on a
        /// separate thread.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Application.DoEvents(); // POCZEKAJ NA INICJALIZACJĘ WINDOWSA
            if (config.Connection != null)
                ReconnectApplication(false);
            if (config.Connection == null || (!string.IsNullOrEmpty(config.ConnectionKey) && string.IsNullOrEmpty(config.Connection.SecureConnectionString)))
            {
                MessageBox.Show(string.Format(ResourceText.GetLocal(Assembly.GetExecutingAssembly(), "IncorrectKey"), config.ConnectionKey), ResourceText.Get("Information"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
                return;
            }
            ApplyFilter(filterFromRibbon);

            if (config.CheckVersion != "0")
            {
                new Thread(CheckVersion).Start();
            }
        }

        private void navigator_MouseUp(object sender, MouseEventArgs e)
        {
            // The context menu opens only over an item.
            if (e.Button == MouseButtons.Right && navigator.GetItem(e.X, e.Y) != null)
                documentMenu.Show(navigator, e.Location);
        }

        /// <summary>
        /// Double-clicking a document opens every selected document with its own type, not only the
        /// clicked one; double-clicking a folder toggles it.
        /// </summary>
        private void navigator_ItemDoubleClick(object sender, TreeItem item)
        {
            var solution = item as SolutionItem;
            if (solution != null && solution.ImageIndex > 0)
                ShowDocuments(-1);
            else if (solution != null)
            {
                solution.Expanded = !solution.Expanded;
                navigator.Refresh();
            }

        }

        /// <summary>
        /// Draws each 36-pixel row set in the constructor. Selected items get a highlight from X +
        /// 34 to the form's right edge. The bold name is at X + 38, any additional description in
        /// gray just after it, and the description 18 pixels lower in the navigator font. Folders
        /// also get a 12-pixel arrow left of X showing whether they are expanded.
        /// </summary>
        private bool navigator_DrawItem(Graphics graphics, TreeItem item, int X, int Y)
        {
            var solution = item as SolutionItem;
            if (solution != null)
            {
                if (solution.Selected)
                    graphics.FillRectangle(selectedBrush, X + 34, Y, this.Width - X - 34, 36);
                graphics.DrawString(solution.Text, boldFont, Brushes.Black, X + 38, Y + 2);
                if (solution.AdditionalDescription != null)
                {
                    int textWidth = TextRenderer.MeasureText(solution.Text, boldFont).Width;
                    graphics.DrawString(solution.AdditionalDescription, boldFont, Brushes.Gray, X + 36 + textWidth, Y + 2);
                }
                graphics.DrawString(solution.Description, navigator.Font, Brushes.DimGray, X + 38, Y + 20);
                if (solution.ImageIndex == 0)
                    graphics.DrawImage(solution.Expanded ? imgExpand : imgCollapsed, X - 16, Y + 13, 12, 12);
                return false;
            }
            return false;
        }

        private void navigator_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter acts like a double-click on the current node, and F5 reloads everything from
            // disk.
            if (e.KeyData == Keys.Return)
                navigator_ItemDoubleClick(null, navigator.CurrentNode);
            else if (e.KeyData == Keys.F5)
                ReloadSolutions(true);
        }

        /// <summary>
        /// Opens the schedule dialog for the current document once the parameter editor accepts its
        /// values; invalid values stop it with a notice. When the dialog reports success, the tree
        /// is reloaded, which also rereads the task files.
        /// </summary>
        private void manageScheduler_Click(object sender, EventArgs e)
        {
            if (!ApplyParameters()) // walidacja
            {
                MessageBox.Show(ResourceText.GetLocal(Assembly.GetExecutingAssembly(), "IncorrectParams"), ResourceText.Get("Information"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var solution = navigator.CurrentNode as SolutionItem;
            if (solution != null)
            {
                var scheduler = new DocumentSchedule(config);
                var success = scheduler.Show(solution.Path);
                scheduler.Dispose();
                if (success)
                    ReloadSolutions(true); // to regeneruje listę- nie ma możliwości modyfikowania i jest to bardziej niezawodna wersja
            }
        }

        /// <summary>
        /// Prepares a parsed document before it is written out. It sets the vendor when the
        /// document has none, points its data sources at the application's connection and fills its
        /// parameters from config. A Text connection type leaves the sources untouched.
        /// </summary>
        private void ChangeDocument(ExternalFormatedDocument document)
        {
            if (string.IsNullOrEmpty(document.Vendor) && !string.IsNullOrEmpty(config.VendorName))
                document.Vendor = config.VendorName;
            if (config.Connection.ConnectionType != (int)InForum.Document.Template.ExternalDataSpace.ExternalSource.SourceType.Text)
            {
                // The reconnect does not force the login, so the dialog appears only when user
                // name or password is empty or the test fails.
                if (string.IsNullOrEmpty(config.Connection.SecureConnectionString))  // zgubiono połączenie
                    ReconnectApplication(false);
                // Only the first source of each space and dimension is replaced, and only when its
                // type equals the connection's type and a secure connection string exists.
                foreach (var space in document.Spaces)
                {
                    if (space.Sources.Count > 0)
                    {
                        // skasowane połączenie i dokument nie zawiera bezpośrednio połączenia (wymuszone łączenie plikiem)
                        if (!string.IsNullOrEmpty(config.Connection.SecureConnectionString) && (int)space.Sources[0].Type == config.Connection.ConnectionType)
                        {
                            space.Sources[0].SourceConnection = config.Connection.SecureConnectionString;    // bezpośrednie przypisanie zaszyfrowanego connection
                        }
                    }
                }
                foreach (var space in document.Dimensions)
                {
                    if (space.Sources.Count > 0)
                    {
                        // skasowane połączenie i dokument nie zawiera bezpośrednio połączenia (wymuszone łączenie plikiem)
                        if (!string.IsNullOrEmpty(config.Connection.SecureConnectionString) && (int)space.Sources[0].Type == config.Connection.ConnectionType)
                        {
                            space.Sources[0].SourceConnection = config.Connection.SecureConnectionString;    // bezpośrednie przypisanie zaszyfrowanego connection
                        }
                    }
                }
            }

            if (document.Parameters != null)
            {
                var descriptionBuilder = new StringBuilder();
                foreach (var parameterConfig in config.Parameters)
                {
                    // Each configured parameter that has a value and that the document declares is
                    // set. Its ValueDescription is collected, followed by three spaces, for
                    // ConditionDescription.
                    if (SetParameter(document.Parameters, parameterConfig))
                        descriptionBuilder.Append(parameterConfig.ValueDescription).Append("   ");
                }
                // These four are added when the document lacks them, unless the value is null.
                SetParameter(document.Parameters, "ReportTitle", document.Name);
                SetParameter(document.Parameters, "UserName", config.Connection.User);
                SetParameter(document.Parameters, "SystemName", config.AppName);
                SetParameter(document.Parameters, "WindowsUserName", Environment.UserName);

                // ConditionDescription is written only when at least one configured parameter was
                // applied.
                if (descriptionBuilder.Length > 0)
                    SetParameter(document.Parameters, "ConditionDescription", descriptionBuilder.ToString());
            }
        }

        /// <summary>
        /// Opens the selected, visible items once the parameter editor accepts its values. A folder
        /// gets its contents selected and loses its own selection. Items with ImageIndex 6 or more
        /// are opened with Process.Start, and documents are passed as quoted paths to a single run
        /// of config.ReportingPlus. An enforceType above 0 rewrites each document to that type,
        /// while -1 keeps it.
        /// </summary>
        private void ShowDocuments(int enforceType)
        {
            if (!ApplyParameters()) // walidacja
            {
                MessageBox.Show(ResourceText.GetLocal(Assembly.GetExecutingAssembly(), "IncorrectParams"), ResourceText.Get("Information"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var documents = new StringBuilder();

            for (var current = navigator.Root; current != null; current = current.NextSibling)
            {
                var solution = current as SolutionItem;
                if (solution != null && solution.Selected && !solution.Hidden)
                {
                    if (solution.ImageIndex == 0)
                    {
                        solution.SelectNodes(true);
                        solution.Selected = false;
                    }
                    else if (solution.ImageIndex >= 6) // excel, pdf
                    {
                        Process.Start(solution.Path);
                    }
                    else
                    {
                        var docPath = solution.Path;
                        ExternalFormatedDocument document = null;
                        // A document is parsed when its item holds no data of its own or a type
                        // change is requested. When the item holds data and no type is forced,
                        // document stays null and the original file path is passed on unchanged.
                        if (!solution.ContainsData || enforceType > 0) // wymagany parsing dokumentu gdy zamiana typu
                        {
                            using (var reader = new FileStream(docPath, FileMode.Open, FileAccess.Read))
                                document = new ExternalFormatedDocument(reader);
                            if (string.IsNullOrEmpty(document.Name))
                                document.Name = solution.Text;
                        }
                        // Connection and parameter values are filled in only for items without
                        // their own data; a forced type alone does not fill them.
                        if (!solution.ContainsData) // wymagana zamiana parametrów dokumentu
                            ChangeDocument(document);
                        if (enforceType > 0)
                        {
                            if (document.DoumentType != enforceType)
                            {
                                // Switching into or out of the cube type drops
                                // SerializedAdditionalData; other type changes keep it.
                                if (document.DoumentType == (int)ExternalFormatedDocument.DocumentType.Cube || enforceType == (int)ExternalFormatedDocument.DocumentType.Cube)
                                    document.SerializedAdditionalData = null;
                            }
                            document.DoumentType = enforceType;

                        }
                        if (document != null)
                        {
                            // The rewritten document goes to the working folder under a name built
                            // from the low 16 bits of its path's hash as four hex digits: a hash
                            // ending in 0x1A2B gives Tmp1A2B.i3egl. Within a run, the same source
                            // path writes over the same file.
                            docPath = config.WorkingFolder + string.Format("\\Tmp{0:X4}.i3egl", solution.Path.GetHashCode() & 0xFFFF);
                            Directory.CreateDirectory(config.WorkingFolder);
                            var writer = new XmlTextWriter(docPath, Encoding.UTF8);
                            document.WriteToXml(writer);
                            writer.Close();
                        }
                        // Each path is quoted and followed by a space, so paths with spaces stay
                        // single arguments.
                        documents.Append('\"').Append(docPath).Append("\" ");

                    }
                }
            }
            navigator.Synchronise();

            // Nothing is launched when no document was collected, for example when only folders or
            // Process.Start items were selected.
            if (documents.Length > 0)
                Process.Start(new ProcessStartInfo() { FileName = config.ReportingPlus, Arguments = documents.ToString() });
        }

        private bool ApplyParameters()
        {
            // Without an editor there is nothing to check; otherwise the editor decides, and false
            // means invalid values.
            if (parameterEditor == null)
                return true;
            return parameterEditor.ApplyParameters(false);
        }

        /// <summary>
        /// Copies a configured value into the document parameter of the same name and reports
        /// whether one was set. A null value or a missing parameter gives false, and only the first
        /// matching record is changed.
        /// </summary>
        internal static bool SetParameter(ExternalParameters parameters, ParameterConfig cfg)
        {
            if (cfg.Value == null)
                return false;
            foreach (var rec in parameters)
            {
                if (rec.Name == cfg.Name)
                {
                    // A Reference starting with '-' marks a multi-value parameter. It gets the UI
                    // value with each ", " turned into a newline, so "A, B" becomes "A\nB"; other
                    // parameters get the DB value.
                    bool multiple = !string.IsNullOrEmpty(rec.Reference) && rec.Reference[0] == '-';
                    var value = multiple ? cfg.UIValue : cfg.DBValue;

                    if (multiple && value != null)
                        value = value.Replace(", ", "\n");
                    rec.Value = value;
                    return true;
                }
            }
            return false;
        }

        private bool SetParameter(ExternalParameters parameters, string name, string value)
        {
            // Sets a named parameter, adding it when the document lacks it. It returns true only
            // when an existing record changed; a null value neither changes nor adds anything.
            if (value == null)
                return false;
            foreach (var rec in parameters)
            {
                if (rec.Name == name)
                {
                    rec.Value = value;
                    return true;
                }
            }
            parameters.Add(new ExternalParameter(name, value));
            return false;
        }
    }
}
