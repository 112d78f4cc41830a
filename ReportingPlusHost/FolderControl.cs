/*
 * Paints a folder header row: a small box holding a minus sign, which a vertical stroke turns into
 * a plus while collapsed, with the folder name beside it. A click in the leftmost 20 pixels flips
 * IsExpanded, and every click repaints and asks the parent to redo its layout.
 */
using System.Windows.Forms;
using System.Drawing;

namespace ReportingPlusHost
{
	class FolderControl : Control
	{
		internal FolderControl (string folderName)
		{
			SetStyle (ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint, true);

			TabStop = false;

			FolderName = folderName;
		}

		protected override  void OnPaint (PaintEventArgs e)
		{
			e.Graphics.FillRectangle (Brushes.White, 0, 0, Width, Height);
			e.Graphics.DrawString (this.FolderName, folderFont, Brushes.RoyalBlue, 13.0f, 0.0f);
			e.Graphics.DrawRectangle (Pens.DimGray, 0, 3, 10, 10);
			e.Graphics.DrawLine (Pens.Black, 2, 8, 8, 8);
			if (!IsExpanded) e.Graphics.DrawLine (Pens.Black, 5, 5, 5, 11);
		}

		protected override void OnMouseClick (MouseEventArgs e)
		{
			if (e.X < 20) IsExpanded = !IsExpanded;
			Refresh ();
			Parent.PerformLayout ();
		}

		static Font folderFont = new Font ("Segoe UI", 12, FontStyle.Regular, GraphicsUnit.Pixel);

		internal bool IsExpanded;
		internal string FolderName;
	}
}
