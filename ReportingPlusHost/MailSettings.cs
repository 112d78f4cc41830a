/*
 * Edits SMTP settings in a modal dialog and can send a test message using the values currently
 * typed. The settings travel as a string array: server, port, sender, recipients and SSL flag,
 * then an optional user and password. Show copies the array into the controls and shows the form.
 * On OK it writes the control values back into the same positions; on cancel it returns null. The
 * authentication check box sets whether the user and password group is enabled, and whether those
 * two entries are kept or cleared to null in the result.
 */
using InForum.Resources;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Net.Mail;
using System.Reflection;
using System.Windows.Forms;

namespace ReportingPlusHost
{
    class MailSettings : Form
    {
        private CheckBox chxSSL;
        private CheckBox chxAuthentication;

        private DataEditor txtSerwer;
        private DataEditor txtPort;
        private DataEditor txtFrom;
        private DataEditor txtTo;
        private DataEditor txtUser;
        private DataEditor txtPwd;

        private GroupBox grpAuthentication;
        private GroupBox grpDefault;

        /// <summary>
        /// Height of the logo strip. Every control placed directly on the form is moved down by it,
        /// while controls inside the two group boxes use coordinates relative to their group.
        /// </summary>
        private int OFFSET = 70;

        private MailSettings()
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            this.ClientSize = new Size(400, 540);
            MinimizeBox = false;
            MaximizeBox = false;
            BackColor = Color.White;

            Label pictBox = new Label() { ImageAlign = ContentAlignment.TopCenter, Image = Graphic.GetLocalImage(asm, "logo.png"), TextAlign = ContentAlignment.BottomLeft };
            pictBox.SetBounds(20, 6, 360, OFFSET);

            this.txtSerwer = new DataEditor(new ParameterConfig(null) { Description = InForum.Resources.Text.GetLocal(asm, "mServer") });
            this.txtSerwer.SetBounds(20, OFFSET + 42, 360, 39);

            this.txtPort = new DataEditor(new ParameterConfig(null) { Description = InForum.Resources.Text.GetLocal(asm, "mPort") });
            this.txtPort.SetBounds(20, OFFSET + 92, 175, 39);


            this.chxSSL = new CheckBox() { Text = InForum.Resources.Text.GetLocal(asm, "mSSL") };
            this.chxSSL.SetBounds(210, OFFSET + 110, 100, 20);

            this.grpAuthentication = new GroupBox();
            this.grpAuthentication.SetBounds(20, OFFSET + 148, 360, 124);

            this.chxAuthentication = new CheckBox() { Text = InForum.Resources.Text.GetLocal(asm, "MailAuth"), AutoSize = true };
            this.chxAuthentication.CheckedChanged += new EventHandler(this.chxAuthentication_CheckedChanged);
            // The box sits on the top edge of the authentication group but is added to the form,
            // not to the group, so disabling the group never disables the box that turns it back
            // on. It comes before the group in the AddRange list, which puts it above the group in
            // z-order.
            this.chxAuthentication.SetBounds(30, OFFSET + 148, 200, 20);

            this.txtUser = new DataEditor(new ParameterConfig(null) { Description = InForum.Resources.Text.GetLocal(asm, "User") });
            this.txtUser.SetBounds(20, 20, 320, 39);

            this.txtPwd = new DataEditor(new ParameterConfig(null) { Description = InForum.Resources.Text.GetLocal(asm, "Password") });
            this.txtPwd.InternalEditor.PasswordChar = '#';
            this.txtPwd.SetBounds(20, 70, 320, 39);

            this.grpAuthentication.Controls.Add(this.txtUser);
            this.grpAuthentication.Controls.Add(this.txtPwd);

            this.grpDefault = new GroupBox() { Text = InForum.Resources.Text.GetLocal(asm, "DefaultSenders") };
            this.grpDefault.SetBounds(20, OFFSET + 284, 360, 124);

            this.txtFrom = new DataEditor(new ParameterConfig(null) { Description = InForum.Resources.Text.GetLocal(asm, "mFrom") });
            this.txtFrom.SetBounds(20, 20, 320, 39);

            this.txtTo = new DataEditor(new ParameterConfig(null) { Description = InForum.Resources.Text.GetLocal(asm, "mTo") });
            this.txtTo.SetBounds(20, 70, 320, 39);

            this.grpDefault.Controls.Add(this.txtFrom);
            this.grpDefault.Controls.Add(this.txtTo);

            Button btnTest = new Button() { Text = InForum.Resources.Text.GetLocal(asm, "Test") };
            btnTest.Click += new EventHandler(this.btnTest_Click);
            btnTest.SetBounds(300, OFFSET + 20, 80, 22);

            Button btnOK = new Button() { DialogResult = DialogResult.OK, Text = InForum.Resources.Text.GetLocal(asm, "OK") };
            btnOK.SetBounds(95, OFFSET + 422, 100, 30);

            Button btnCancel = new Button() { DialogResult = DialogResult.Cancel, Text = InForum.Resources.Text.GetLocal(asm, "Cancel") };
            btnCancel.SetBounds(205, OFFSET + 422, 100, 30);


            this.Controls.AddRange(new Control[] { pictBox, this.txtSerwer, this.txtPort, this.chxSSL, this.chxAuthentication, this.grpAuthentication, this.grpDefault, btnOK, btnCancel, btnTest });

        }

        /// <summary>
        /// Keeps the enabled state of the user and password group equal to the check box.
        /// </summary>
        private void chxAuthentication_CheckedChanged(object sender, EventArgs e)
        {
            grpAuthentication.Enabled = this.chxAuthentication.Checked;
        }

        /// <summary>
        /// Sends one message built from the current control values without saving them. Recipients
        /// are split on semicolons and empty pieces are dropped, so a text such as "A;;B;" gives
        /// the two entries A and B. Server, port, SSL and credentials are applied only when the
        /// server text is not empty; otherwise the SmtpClient keeps its default settings. Any
        /// failure, including a non-numeric port rejected by int.Parse or an address MailAddress
        /// rejects, is shown as an error message and does not propagate.
        /// </summary>
        private void btnTest_Click(object sender, EventArgs e)
        {
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                MailMessage message = new MailMessage();
                if (!string.IsNullOrEmpty(this.txtFrom.InternalEditor.Text))
                    message.From = new MailAddress(this.txtFrom.InternalEditor.Text, "reporting plus");
                string[] to = this.txtTo.InternalEditor.Text.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string s in to)
                {
                    message.To.Add(new MailAddress(s));
                }
                message.Subject = InForum.Resources.Text.GetLocal(asm, "mTest");
                message.Body = InForum.Resources.Text.GetLocal(asm, "mTest");

                SmtpClient smtp = new SmtpClient();
                if (!string.IsNullOrEmpty(this.txtSerwer.InternalEditor.Text))
                {
                    smtp.Host = this.txtSerwer.InternalEditor.Text;
                    if (!string.IsNullOrEmpty(this.txtPort.InternalEditor.Text))
                        smtp.Port = int.Parse(this.txtPort.InternalEditor.Text);
                    smtp.EnableSsl = this.chxSSL.Checked;
                    if (chxAuthentication.Checked)
                    {
                        smtp.UseDefaultCredentials = false;
                        smtp.Credentials = new NetworkCredential(this.txtUser.InternalEditor.Text, txtPwd.InternalEditor.Text);
                    }
                }
                // The message and the client are both disposed after the send, also when Send
                // throws.
                using (message)
                using (smtp)
                    smtp.Send(message);

                MessageBox.Show(InForum.Resources.Text.GetLocal(asm, "mTestFinal"), "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Test", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// smtpParams must hold at least five entries. Only a fifth entry equal to "1" turns SSL
        /// on. Authentication starts checked only when a sixth entry exists and is not null, so an
        /// array of length 5, or one whose user entry is null, opens with it cleared.
        /// </summary>
        internal static string[] Show(string[] smtpParams)
        {
            MailSettings modal = new MailSettings();
            modal.txtSerwer.InternalEditor.Text = smtpParams[0];
            modal.txtPort.InternalEditor.Text = smtpParams[1];
            modal.txtFrom.InternalEditor.Text = smtpParams[2];
            modal.txtTo.InternalEditor.Text = smtpParams[3];
            modal.chxSSL.Checked = (smtpParams[4] == "1");
            modal.txtUser.InternalEditor.Text = smtpParams.Length > 5 ? smtpParams[5] : string.Empty;
            modal.txtPwd.InternalEditor.Text = smtpParams.Length > 6 ? smtpParams[6] : string.Empty;
            modal.chxAuthentication.Checked = smtpParams.Length > 5 ? smtpParams[5] != null : false;
            // Called directly because setting Checked to the value it already has (false on a new
            // box) raises no CheckedChanged. Without this call the group would stay enabled while
            // the box is clear.
            modal.chxAuthentication_CheckedChanged(null, null);

            if (modal.ShowDialog() == DialogResult.OK)
            {
                // The array is filled in and returned; one without the optional user and password is
                // first copied into seven entries.
                if (smtpParams.Length < 7)
                    Array.Resize(ref smtpParams, 7);
                smtpParams[0] = modal.txtSerwer.InternalEditor.Text;
                smtpParams[1] = modal.txtPort.InternalEditor.Text;
                smtpParams[2] = modal.txtFrom.InternalEditor.Text;
                smtpParams[3] = modal.txtTo.InternalEditor.Text;
                // The SSL flag is written back as "1" or "0", the form the load step tests for.
                smtpParams[4] = modal.chxSSL.Checked ? "1" : "0";
                // With authentication cleared, the user and password entries become null whatever
                // the text boxes hold. Show reads a null user as authentication off the next time.
                smtpParams[5] = modal.chxAuthentication.Checked ? modal.txtUser.InternalEditor.Text : null;
                smtpParams[6] = modal.chxAuthentication.Checked ? modal.txtPwd.InternalEditor.Text : null;
            }
            else smtpParams = null;

            // On cancel the result is null rather than the unchanged input array, so callers have
            // to check for null before using it.
            modal.Dispose();
            return smtpParams;
        }
    }
}
