using System;
using System.Drawing;
using System.Windows.Forms;
using ReportingPlus.Properties;

namespace ReportingPlus
{
    /// <summary>
    /// Activate form for not licensed / not activate Vendor OLAP Provider
    /// </summary>
    class ActivateForm : Control
    {
        // Overlay image
        Bitmap image;

        // Activate
        Label lblActivate;

        // Vendor Name
        private string vendorName;

        /// <summary>
        /// Instantiate pop-up form
        /// </summary>
        internal ActivateForm(string vendorName)
        {
            this.vendorName = vendorName;

            // Opaque skips background painting, so OnPaint must cover the whole client area; it
            // does so by drawing the overlay image over the full bounds.
            SetStyle(
                ControlStyles.UserPaint |
                ControlStyles.Opaque |
                ControlStyles.AllPaintingInWmPaint,
                true);

            BackColor = Color.White;

            // Overlay image from resources
            image = Resources.NotActivated;

            // Set visible bounds
            SetBounds(50, 50, image.Width, image.Height);

            // Add custom controls
            lblActivate = new Label();
            lblActivate.BackColor = Color.Transparent;
            lblActivate.ForeColor = Color.Blue;
            lblActivate.Text = vendorName + "\n[Click to activate]";
            lblActivate.AutoSize = false;
            lblActivate.Cursor = Cursors.Hand;
            // The label sits over the right part of the image; its 30-pixel height fits the vendor
            // name plus the second text line.
            lblActivate.SetBounds(116, 14, 120, 30);
            lblActivate.TextAlign = ContentAlignment.TopRight;
            lblActivate.Click += new EventHandler(lblActivate_Click);
            Controls.Add(lblActivate);
        }

        /// <summary>
        /// Start a dialog to register a software licence
        /// </summary>
        private void lblActivate_Click(object sender, EventArgs e)
        {
            ActivationForm a = new ActivationForm(vendorName);
            if (a.ShowDialog() == DialogResult.OK)
            {
                // The overlay is hidden only when activation succeeds; after a cancel or a
                // rejected license it stays visible.
                Hide();
            }
        }

        /// <summary>
        /// Paint background image
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            // The source and destination rectangles match, so the image is drawn pixel for pixel
            // without scaling. The bounds were set to the image size, so the whole image is shown.
            e.Graphics.DrawImage(image,
                new Rectangle(0, 0, Width, Height),
                new Rectangle(0, 0, Width, Height),
                GraphicsUnit.Pixel);
        }
    }
}
