/*
 * Shows a bordered ivory notice with localized text and two clickable labels along its bottom.
 * Either label sets IsAlive to false and asks the parent to lay out again. The right-hand label
 * also passes the page string read from resources to Process.Start.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.Drawing;
using System.Security.Principal;

namespace ReportingPlusHost
{
	class RPVersionChecker : Label
	{
		internal RPVersionChecker ()
		{
			this.Padding = new Padding (20);
			BackColor = Color.Ivory;
			BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.SetBounds (0, 98, 360, WINDOW_HEIGHT);
			TextAlign = ContentAlignment.TopCenter;

			System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly ();
			Text = InForum.Resources.Text.GetLocal (asm, "versionInfo");
			versionPage = InForum.Resources.Text.GetLocal (asm, "versionPage");

			lblDontGet = new Label () { Text = InForum.Resources.Text.GetLocal (asm, "versionNBtn"), BackColor = System.Drawing.SystemColors.Control ,BorderStyle = BorderStyle.FixedSingle, TextAlign = System.Drawing.ContentAlignment.MiddleCenter};
			// The two 181-pixel labels at x -1 and 179 share one border pixel. At top 66 with
			// height 30, they end exactly at WINDOW_HEIGHT 96.
			lblDontGet.SetBounds (-1, 66, 181, BUTTON_HEIGHT);
			lblDontGet.Click += lblDontGet_Click;
			this.Controls.Add (lblDontGet);

			lblGet = new Label () { Text = InForum.Resources.Text.GetLocal (asm, "versionBtn"), Cursor = Cursors.Hand, BackColor = Color.LightSkyBlue, BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle, TextAlign = System.Drawing.ContentAlignment.MiddleCenter };
			lblGet.SetBounds (179, 66, 181, BUTTON_HEIGHT);
			lblGet.Click += lblGet_Click;
			this.Controls.Add (lblGet);
		}

		protected override void Dispose (bool disposing)
		{
 			 if (disposing) {
							// Unhooks both click handlers before the label references are dropped.
							lblGet.Click -= lblGet_Click;
				lblGet = null;
				lblDontGet.Click -= lblDontGet_Click;
				lblDontGet = null;
			}

			base.Dispose (disposing);
		}

		const int WINDOW_HEIGHT = 96;
		const int BUTTON_HEIGHT = 30;
		Label lblDontGet;
		Label lblGet;

		internal bool IsAlive
		{
			get { return isAlive; }
			set
			{
				isAlive = value;
				// Every assignment, true or false, also brings the notice to the front of its
				// siblings.
				this.BringToFront ();
			}
		}

		private void lblGet_Click (object sender,EventArgs e)
		{
			IsAlive = false;
			this.Parent.PerformLayout ();

			Process.Start (versionPage);
		}

		private void lblDontGet_Click (object sender, EventArgs e)
		{
			IsAlive = false;
			this.Parent.PerformLayout ();
		}

		string versionPage;

		bool isAlive = true;
	}
}
