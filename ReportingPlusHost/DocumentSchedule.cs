using InForum.Document.Template.ExternalFormatedDocument;
using InForum.Resources;
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml;

namespace ReportingPlusHost
{
    /// <summary>
    /// Dialog that adds a scheduled task (.i3skgl) for a document. The task is written to
    /// Scheduler\&lt;document&gt;''&lt;task&gt;.i3skgl under the current directory, in the form
    /// ReportingPlus reads with /execute or /o; running it periodically is left to the system
    /// scheduler.
    /// </summary>
    internal class DocumentSchedule : Form
    {
        private AppConfig config;
        private string documentPath;

        private DataEditor txtName;
        private ComboBox cmbType;
        private DataEditor txtFolder;
        private DataEditor txtFile;
        private DataEditor txtSplit;
        private Button btnOK;

        /// <summary>
        /// Vertical shift for everything below the logo; the logo label is OFFSET pixels tall.
        /// </summary>
        private int OFFSET = 70;

        internal DocumentSchedule(AppConfig config)
        {
            this.config = config;

            Assembly asm = Assembly.GetExecutingAssembly();
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            this.ClientSize = new Size(400, OFFSET + 320);
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            BackColor = Color.White;

            Label pictBox = new Label() { ImageAlign = ContentAlignment.TopCenter, Image = Graphic.GetLocalImage(asm, "logo.png") };
            pictBox.SetBounds(20, 6, 360, OFFSET);

            this.txtName = new DataEditor(new ParameterConfig(null) { Description = InForum.Resources.Text.GetLocal(asm, "schName") });
            this.txtName.SetBounds(20, OFFSET + 10, 360, 39);

            Label lblType = new Label() { Text = InForum.Resources.Text.GetLocal(asm, "schType") };
            lblType.SetBounds(20, OFFSET + 60, 360, 16);

            // The index is the type attribute of the task: 0 Excel (.xlsx, or .csv when the file
            // name ends so), 1 PDF, 2 a document (.i3egl).
            this.cmbType = new ComboBox() { DropDownStyle = ComboBoxStyle.DropDownList };
            this.cmbType.Items.Add(InForum.Resources.Text.GetLocal(asm, "schTypeExcel"));
            this.cmbType.Items.Add(InForum.Resources.Text.GetLocal(asm, "schTypePDF"));
            this.cmbType.Items.Add(InForum.Resources.Text.GetLocal(asm, "schTypeDoc"));
            this.cmbType.SelectedIndex = 0;
            this.cmbType.SetBounds(20, OFFSET + 78, 360, 21);

            this.txtFolder = new DataEditor(new ParameterConfig(null) { Description = InForum.Resources.Text.GetLocal(asm, "schFolder") });
            this.txtFolder.SetBounds(20, OFFSET + 112, 325, 39);

            Button btnFolder = new Button() { Text = "...", BackColor = Color.WhiteSmoke };
            btnFolder.Click += new EventHandler(this.btnFolder_Click);
            btnFolder.SetBounds(350, OFFSET + 127, 30, 24);

            this.txtFile = new DataEditor(new ParameterConfig(null) { Description = InForum.Resources.Text.GetLocal(asm, "schFile") });
            this.txtFile.SetBounds(20, OFFSET + 162, 360, 39);

            this.txtSplit = new DataEditor(new ParameterConfig(null) { Description = InForum.Resources.Text.GetLocal(asm, "schSplit") });
            this.txtSplit.SetBounds(20, OFFSET + 212, 360, 39);

            // OK has no DialogResult of its own: the click handler sets it once the task is saved.
            this.btnOK = new Button() { Text = InForum.Resources.Text.GetLocal(asm, "OK"), BackColor = Color.WhiteSmoke };
            this.btnOK.Click += new EventHandler(this.btnOK_Click);
            this.btnOK.SetBounds(95, OFFSET + 272, 100, 30);

            Button btnCancel = new Button() { DialogResult = DialogResult.Cancel, Text = InForum.Resources.Text.GetLocal(asm, "Cancel"), BackColor = Color.WhiteSmoke };
            btnCancel.SetBounds(205, OFFSET + 272, 100, 30);
            CancelButton = btnCancel;

            this.Controls.AddRange(new Control[] { pictBox, this.txtName, lblType, this.cmbType, this.txtFolder, btnFolder, this.txtFile, this.txtSplit, this.btnOK, btnCancel });
        }

        /// <summary>
        /// Returns true when a task was saved.
        /// </summary>
        internal bool Show(string documentPath)
        {
            this.documentPath = documentPath;
            Text = InForum.Resources.Text.GetLocal(Assembly.GetExecutingAssembly(), "schTitle", Path.GetFileNameWithoutExtension(documentPath));
            return ShowDialog() == DialogResult.OK;
        }

        private void btnFolder_Click(object sender, EventArgs e)
        {
            FolderBrowserDialog dlg = new FolderBrowserDialog() { SelectedPath = this.txtFolder.InternalEditor.Text };
            if (dlg.ShowDialog() == DialogResult.OK)
                this.txtFolder.InternalEditor.Text = dlg.SelectedPath;
            dlg.Dispose();
        }

        /// <summary>
        /// The task name becomes part of the file name and the output folder is required; an
        /// existing task of the same name is replaced only when the user agrees.
        /// </summary>
        private void btnOK_Click(object sender, EventArgs e)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            string taskName = this.txtName.InternalEditor.Text.Trim();
            if (taskName.Length == 0 || taskName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || taskName.IndexOf('\\') >= 0 || this.txtFolder.InternalEditor.Text.Trim().Length == 0)
            {
                MessageBox.Show(InForum.Resources.Text.GetLocal(asm, "schIncorrect"), InForum.Resources.Text.Get("Information"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string taskFile = Path.Combine(Path.Combine(Environment.CurrentDirectory, "Scheduler"), Path.GetFileNameWithoutExtension(documentPath) + "''" + taskName + ".i3skgl");
            if (File.Exists(taskFile) && MessageBox.Show(InForum.Resources.Text.GetLocal(asm, "schExists", taskName), InForum.Resources.Text.Get("Information"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            try
            {
                SaveTask(taskFile);
            }
            catch (Exception error)
            {
                MessageBox.Show(error.Message, error.Source, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Writes the task as Program.ReadConfig reads it. The file has no XML declaration, since
        /// ExComboItem takes ChildNodes[0] as the root. Elements that ReadConfig reads with one
        /// more Read are written only when they have text.
        /// </summary>
        private void SaveTask(string taskFile)
        {
            ExternalFormatedDocument document;
            using (FileStream reader = new FileStream(documentPath, FileMode.Open, FileAccess.Read))
                document = new ExternalFormatedDocument(reader);

            XmlDocument task = new XmlDocument();
            XmlElement root = task.CreateElement("scheduler");
            task.AppendChild(root);
            root.SetAttribute("type", this.cmbType.SelectedIndex.ToString());
            root.SetAttribute("folder", this.txtFolder.InternalEditor.Text.Trim());
            if (this.txtFile.InternalEditor.Text.Trim().Length > 0)
                root.SetAttribute("sygnature", this.txtFile.InternalEditor.Text.Trim());

            AddElement(root, "egl", documentPath);
            // ReportingPlus makes this its current directory, so relative paths resolve as they
            // do here.
            AddElement(root, "workingFolder", Environment.CurrentDirectory);
            // As when the document is opened: text sources keep their own connection.
            if (config.Connection != null && config.Connection.ConnectionType != (int)InForum.Document.Template.ExternalDataSpace.ExternalSource.SourceType.Text)
                AddElement(root, "connection", ExternalSource.CryptString(true, config.Connection.SecureConnectionString ?? string.Empty)).SetAttribute("type", config.Connection.ConnectionType.ToString());
            if (string.IsNullOrEmpty(document.Vendor) && !string.IsNullOrEmpty(config.VendorName))
                AddElement(root, "Vendor", config.VendorName);
            if (this.txtSplit.InternalEditor.Text.Trim().Length > 0)
                AddElement(root, "SplitColumn", this.txtSplit.InternalEditor.Text.Trim());

            // The values opening the document now would apply.
            foreach (ParameterConfig parameterConfig in config.Parameters)
            {
                if (MainForm.SetParameter(document.Parameters, parameterConfig))
                    AddElement(root, "Parameter", document.Parameters.GetValue(parameterConfig.Name)).SetAttribute("Name", parameterConfig.Name);
            }

            if (!string.IsNullOrEmpty(config.MailServer))
            {
                XmlElement smtp = AddElement(root, "Smtp", null);
                SetAttribute(smtp, "Server", config.MailServer);
                SetAttribute(smtp, "Port", config.MailPort);
                smtp.SetAttribute("SSL", config.MailSSL ? "1" : "0");
                SetAttribute(smtp, "From", config.MailFrom);
                SetAttribute(smtp, "To", config.MailTo);
                // Stored encrypted, as the mail settings are in the configuration file.
                SetAttribute(smtp, "User", config.MailUser != null ? ExternalSource.CryptString(true, config.MailUser) : null);
                SetAttribute(smtp, "Password", config.MailPassword != null ? ExternalSource.CryptString(true, config.MailPassword) : null);
            }

            XmlWriterSettings settings = new XmlWriterSettings() { OmitXmlDeclaration = true, Indent = true, Encoding = new UTF8Encoding(false) };
            using (XmlWriter writer = XmlWriter.Create(taskFile, settings))
                task.WriteTo(writer);
        }

        private static XmlElement AddElement(XmlElement root, string name, string text)
        {
            XmlElement element = root.OwnerDocument.CreateElement(name);
            if (!string.IsNullOrEmpty(text))
                element.InnerText = text;
            root.AppendChild(element);
            return element;
        }

        /// <summary>
        /// A null value leaves the attribute out.
        /// </summary>
        private static void SetAttribute(XmlElement element, string name, string value)
        {
            if (value != null)
                element.SetAttribute(name, value);
        }
    }
}
