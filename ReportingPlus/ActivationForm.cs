/*
 * Shows a fixed three-button dialog that licenses one vendor in one of three ways: fetch a license
 * from the licensing server, save this machine's request to a file, or load a license file. All
 * three work through the shared MainForm.licenseProxy instance. The server and file routes set
 * DialogResult to OK on success, which closes the modal dialog; ActivateForm then hides its
 * overlay.
 */
using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;

namespace ReportingPlus
{
    /// <summary>
    /// Form to activate Vendor OLAP Provider for current machine
    /// </summary>
    class ActivationForm : Form
    {
        // Vendor Name
        private string vendorName;

        /// <summary>
        /// Instantiate activation form
        /// </summary>
        internal ActivationForm(string vendorName)
        {
            this.vendorName = vendorName;

            FormBorderStyle = FormBorderStyle.FixedDialog;
            Text = "Register reporting plus";
            MinimizeBox = false;
            MaximizeBox = false;
            // The three 30-pixel buttons sit at y = 10, 50 and 90, so the last ends at 120 and
            // leaves a 10-pixel margin in the 130-pixel client area.
            ClientSize = new Size(400, 130);
            Button btn;

            btn = new Button();
            btn.Text = "Get license from server...";
            btn.SetBounds(10, 10, 380, 30);
            btn.Click += new EventHandler(btnRegister_Click);
            Controls.Add(btn);

            btn = new Button();
            btn.Text = "Generate key for [" + vendorName + "]...";
            btn.SetBounds(10, 50, 380, 30);
            btn.Click += new EventHandler(btnSave_Click);
            Controls.Add(btn);

            btn = new Button();
            btn.Text = "Accept license from file...";
            btn.SetBounds(10, 90, 380, 30);
            btn.Click += new EventHandler(btnAccept_Click);
            Controls.Add(btn);
        }

        /// <summary>
        /// Register license from server
        /// </summary>
        private void btnRegister_Click(object sender, EventArgs e)
        {
            try
            {
                // GetLicense returns the cached entry for the vendor or builds one from the
                // registry. RegisterLicense then sends a new request to the server and applies the
                // reply. It returns the vendor id only when the reply decodes for this machine and
                // names this vendor; otherwise it returns null.
                LicenseProxy.LicenseInfo license = MainForm.licenseProxy.GetLicense(vendorName);

                if (MainForm.licenseProxy.RegisterLicense(license, true) != vendorName)
                {
                    MessageBox.Show("License has not been accepted.", "Result", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
                else
                {
                    MessageBox.Show("License has been accepted for [" + vendorName + "] vendor.", "Result", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    // Setting DialogResult on a modal form closes it and makes ShowDialog return
                    // OK to the caller.
                    DialogResult = DialogResult.OK;
                }
            }
            catch (Exception exception)
            {
                // Errors from the proxy calls are shown with their stack trace, and the dialog
                // stays open so another route can be tried.
                MessageBox.Show(exception.Message + "\n\n" + exception.StackTrace, "Result", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Write activation file for current machine
        /// </summary>
        private void btnSave_Click(object sender, EventArgs e)
        {
            SaveFileDialog d = new SaveFileDialog();
            d.RestoreDirectory = true;
            if (d.ShowDialog() == DialogResult.OK)
            {
                FileStream stream = File.Create(d.FileName);
                // The request holds the machine id, the user name, the vendor and the stored usage
                // counters, in encrypted form.
                byte[] buf = MainForm.licenseProxy.GetVendorRequest(vendorName);
                stream.Write(buf, 0, buf.Length);
                stream.Close();
            }
        }

        /// <summary>
        /// Accept license from local file
        /// </summary>
        private void btnAccept_Click(object sender, EventArgs e)
        {
            OpenFileDialog d = new OpenFileDialog();
            d.RestoreDirectory = true;
            if (d.ShowDialog() == DialogResult.OK)
            {
                byte[] buf = File.ReadAllBytes(d.FileName);
                // Because this LicenseInfo has no vendor, ApplyLicense skips its vendor check and
                // accepts a license for any vendor. The returned name can therefore differ from
                // this dialog's vendorName, and it is the name the message shows.
                LicenseProxy.LicenseInfo license = new LicenseProxy.LicenseInfo(null);
                string vname = MainForm.licenseProxy.ApplyLicense(buf, license, true);
                if (vname == null)
                {
                    MessageBox.Show("License has not been accepted.", "Result", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
                else
                {
                    MessageBox.Show("License has been accepted for [" + vname + "] vendor.", "Result", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    DialogResult = DialogResult.OK;
                }
            }
        }
    }
}
