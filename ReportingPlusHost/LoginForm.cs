/*
 * Shows a modal login dialog that edits the user name and password held in the connection part of
 * an AppConfig. Login builds the form and shows it, and only on OK copies the two editor texts
 * back into appConfig.Connection; on any other result the config is left as it was. The settings
 * link opens a DBConfig dialog on the same connection and, when that closes with OK, refreshes the
 * editors from the user it may have changed. ResetControls and Login find the editors by position,
 * so the user and password editors must stay the first two controls added to the form.
 */
using InForum.Resources;
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace ReportingPlusHost
{
    public class LoginForm : Form
    {
        private AppConfig appConfig;
        /// <summary>
        /// Private, so the form is only created and shown through Login, which also disposes it.
        /// </summary>
        private LoginForm(AppConfig appConfig)
        {
            this.appConfig = appConfig;

            Assembly asm = Assembly.GetExecutingAssembly();
            BackColor = Color.White;
            ShowInTaskbar = false;
            Text = InForum.Resources.Text.GetLocal(asm, "Login");
            StartPosition = FormStartPosition.CenterParent;
            this.ClientSize = new System.Drawing.Size(396, 280);
            this.MinimizeBox = false;
            this.MaximizeBox = false;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;

            DataEditor txtUser = new DataEditor(new ParameterConfig(null) { Description = InForum.Resources.Text.GetLocal(asm, "User"), Value = appConfig.Connection.User });
            txtUser.SetBounds(100, 80, 200, 50);
            this.Controls.Add(txtUser);

            DataEditor txtPass = new DataEditor(new ParameterConfig(null) { Description = InForum.Resources.Text.GetLocal(asm, "Password"), Value = appConfig.Connection.Password });
            txtPass.InternalEditor.SendOK = true;
            txtPass.InternalEditor.PasswordChar = '#';
            txtPass.SetBounds(100, 130, 200, 40);
            this.Controls.Add(txtPass);

            Label lblSettings = new Label() { Text = InForum.Resources.Text.GetLocal(asm, "LblSettings"), Cursor = Cursors.Hand, ForeColor = Color.RoyalBlue, TextAlign = ContentAlignment.TopRight };
            lblSettings.Click += new EventHandler(this.lblDBSettings_Click);
            lblSettings.SetBounds(180, 174, 120, 20);
            this.Controls.Add(lblSettings);

            // display app version
            Label lblVersion = new Label() { Text = "ver." + Application.ProductVersion, Cursor = Cursors.Hand, ForeColor = Color.RoyalBlue, TextAlign = ContentAlignment.TopRight };
            lblVersion.SetBounds(275, 262, 120, 20);
            this.Controls.Add(lblVersion);

            Button btnOK = new Button() { Text = InForum.Resources.Text.GetLocal(asm, "OK"), DialogResult = DialogResult.OK, BackColor = Color.WhiteSmoke };
            btnOK.SetBounds(100, 215, 98, 30);
            this.Controls.Add(btnOK);

            btnOK = new Button() { Text = InForum.Resources.Text.GetLocal(asm, "Cancel"), DialogResult = DialogResult.Cancel, BackColor = Color.WhiteSmoke };
            btnOK.SetBounds(202, 215, 98, 30);
            this.Controls.Add(btnOK);

            Label pictBox = new Label() { ImageAlign = ContentAlignment.TopLeft };
            pictBox.Image = Graphic.GetLocalImage(asm, "logo.png");
            pictBox.SetBounds(100, 5, 200, 68);
            this.Controls.Add(pictBox);

            // The settings link works only when a connection exists and its Key value is null or
            // empty.
            lblSettings.Enabled = (appConfig.Connection != null) && (string.IsNullOrEmpty(appConfig.Connection.Key));
            ResetControls(this, appConfig.Connection.User);
        }

        /// <summary>
        /// A null user name disables both editors, so no password can be typed either. Any non-null
        /// name, even an empty one, enables them. The user editor's text is overwritten in both
        /// cases.
        /// </summary>
        private void ResetControls(Control root, string userName)
        {
            bool enabled = (userName != null);
            (root.Controls[0] as DataEditor).InternalEditor.Enabled = enabled;
            (root.Controls[1] as DataEditor).InternalEditor.Enabled = enabled;
            (root.Controls[0] as DataEditor).InternalEditor.Text = userName;
        }

        private void lblDBSettings_Click(object sender, EventArgs e)
        {
            DBConfig dbConfig = new DBConfig(appConfig.Connection);
            if (dbConfig.ShowDialog() == DialogResult.OK)
            {
                // The sender is the settings label, so its Parent is this form, whose first two
                // controls are the editors ResetControls expects.
                ResetControls((sender as Control).Parent, appConfig.Connection.User);
            }
            dbConfig.Dispose();
        }

        /// <summary>
        /// Returns false on any dialog result other than OK and writes nothing. On OK both editor
        /// texts replace the stored user and password, even when the editors were disabled.
        /// </summary>
        internal static bool Login(AppConfig appConfig)
        {
            LoginForm form = new LoginForm(appConfig);
            if (form.ShowDialog() != DialogResult.OK)
            {
                form.Dispose();
                return false;
            }

            appConfig.Connection.User = (form.Controls[0] as DataEditor).InternalEditor.Text;
            appConfig.Connection.Password = (form.Controls[1] as DataEditor).InternalEditor.Text;

            form.Dispose();
            return true;
        }
    }
}
