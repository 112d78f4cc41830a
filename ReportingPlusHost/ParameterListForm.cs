/*
 * Implements a drop-down picker for a parameter's dimension values. ParameterPopup hosts one
 * content control at a time in a single shared drop-down. ParameterValidValues is that content: a
 * filter line on top and a scrollable list of captions, with check boxes for multi-item input and
 * radio glyphs otherwise. A row counts as chosen when its disable state in the dimension is 0, and
 * keys, mouse and filter all change that state directly. Row 0 of the dimension stays out of view
 * and out of selection because every index is clamped to at least 1.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using System.Drawing;
using DomData.Controls;
using InForum.Document;
using InForum.Data;
using InForum.DataEngine;

namespace ReportingPlusHost
{
	/// <summary>
	/// One shared instance, created by the first ShowPopup, is reused for every popup and carries a
	/// single host item at a time.
	/// </summary>
	class ParameterPopup : ToolStripDropDown
	{
		internal ParameterPopup (int x, int y, int width)
		{
			this.Margin = Padding.Empty;
			this.Padding = Padding.Empty;
		}

		internal static void ShowPopup (int x, int y, Control content)
		{
			if (popup == null) popup = new ParameterPopup (0, 0, 0);

			if (popup.Visible) return;

			// The comparison also stores the current time. OADate counts days, so the request is
			// dropped when the last close was under 0.000002 days (about 0.17 s) ago. LastClose
			// starts at 0, so the first show passes.
			if ((popup.LastClose - (popup.LastClose = DateTime.UtcNow.ToOADate ())) > -0.000002) return;

			ToolStripControlHost host = new ToolStripControlHost (content);
			host.Margin = Padding.Empty;
			host.Padding = Padding.Empty;
			popup.Items.Add (host);
			popup.Show (new Point (x, y));

			// For ParameterValidValues the first child is the filter text box, the first control
			// it parents.
			if (content.Controls.Count > 0) content.Controls [0].Focus ();
		}

		protected override void OnClosed (ToolStripDropDownClosedEventArgs e)
		{
			// Items[0] is the one host ShowPopup added; disposing and clearing it leaves the popup
			// empty for the next show.
			if (Items.Count > 0) {
				Items [0].Dispose ();
				Items.Clear ();
			}

			base.OnClosed (e);

			// Stamped after closing, so ShowPopup can ignore a request that arrives right after
			// this close.
			LastClose = DateTime.UtcNow.ToOADate();
		}

		static ParameterPopup popup;
		double LastClose;
	}

	/// <summary>
	/// Rows are rowSize (21) pixels high, the top band holds the filter text box, and list row k is
	/// painted at y = (k - vScrollValue + 1) * 21 + 1.
	/// </summary>
	class ParameterValidValues : Control
	{
		const int BITMAP_SIZE = 21;

		/// <summary>
		/// Order matters: the radio images must load before CreateRadio draws them, and both
		/// check-box bitmaps must exist before CreateMaskRightSide copies them.
		/// </summary>
		static ParameterValidValues ()
		{
			System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly ();
			RadioChecked = InForum.Resources.Graphic.GetLocalImage (asm, "radioCheck.png") as Bitmap;
			RadioUnChecked = InForum.Resources.Graphic.GetLocalImage (asm, "radioUncheck.png") as Bitmap;

			SelectedBitmap = CreateSelector (CheckBoxState.CheckedNormal);
			DeselectedBitmap = CreateSelector (CheckBoxState.UncheckedNormal);

			RadioSelectedBitmap = CreateRadio (CheckBoxState.CheckedNormal);
			RadioDeselectedBitmap = CreateRadio (CheckBoxState.UncheckedNormal);

			MaskLeftSide = CreateMaskLeftSide ();
			MaskRightSide = CreateMaskRightSide ();
		}

		static Bitmap SelectedBitmap;
		static Bitmap DeselectedBitmap;
		static Bitmap RadioSelectedBitmap;
		static Bitmap RadioDeselectedBitmap;

		static Bitmap MaskLeftSide;
		static Bitmap MaskRightSide;
		static Bitmap RadioChecked;
		static Bitmap RadioUnChecked;

		static Bitmap CreateSelector (CheckBoxState state)
		{
			Bitmap rsl = new Bitmap (BITMAP_SIZE, BITMAP_SIZE);

			using (Graphics canvas = Graphics.FromImage (rsl)) {
				Rectangle rect = new Rectangle (0, 0, BITMAP_SIZE - 1, BITMAP_SIZE);
				Brush b = new System.Drawing.Drawing2D.LinearGradientBrush (rect,
					Color.White, Color.Silver,
				   System.Drawing.Drawing2D.LinearGradientMode.Horizontal);
				canvas.FillRectangle (b, rect);
				b.Dispose ();
				Size glyph = CheckBoxRenderer.GetGlyphSize (canvas, CheckBoxState.CheckedNormal);
				// Centres the themed check-box glyph in the 21-pixel square; a 13-pixel glyph, for
				// example, lands at offset 4.
				CheckBoxRenderer.DrawCheckBox (canvas, new Point ((BITMAP_SIZE - glyph.Width) / 2, (BITMAP_SIZE - glyph.Height) / 2), state);
			}

			return rsl;
		}

		static Bitmap CreateRadio (CheckBoxState state)
		{
			Bitmap rsl = new Bitmap (BITMAP_SIZE, BITMAP_SIZE);

			using (Graphics canvas = Graphics.FromImage (rsl)) {
				Rectangle rect = new Rectangle (0, 0, BITMAP_SIZE-1 , BITMAP_SIZE);
				Brush b = new System.Drawing.Drawing2D.LinearGradientBrush (rect,
					Color.White, Color.Silver,
				   System.Drawing.Drawing2D.LinearGradientMode.Horizontal);
				canvas.FillRectangle (b, rect);
				b.Dispose ();

				canvas.DrawImage (state == CheckBoxState.CheckedNormal ? RadioChecked : RadioUnChecked, new Point (4, 4));
			}

			return rsl;
		}

		static Bitmap CreateMaskLeftSide ()
		{
			Bitmap rsl = new Bitmap (BITMAP_SIZE, BITMAP_SIZE);

			using (Graphics canvas = Graphics.FromImage (rsl)) {
				Rectangle rect = new Rectangle (0, 0, BITMAP_SIZE-1, BITMAP_SIZE);
				Brush b = new System.Drawing.Drawing2D.LinearGradientBrush (rect,
					Color.White, Color.Silver,
				   System.Drawing.Drawing2D.LinearGradientMode.Horizontal);
				canvas.FillRectangle (b, rect);
				b.Dispose ();
				canvas.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

				int radius = 16;
				const int h = 10;
				// The circle's box spans x 16 to 48 and y -6 to 26, so inside the 21-pixel bitmap
				// only its left arc shows, giving the filter field a rounded white left end.
				canvas.FillEllipse (Brushes.White, 16, h - radius, radius * 2, radius * 2);
				canvas.DrawEllipse (Pens.DarkGray, 16, h - radius, radius * 2, radius * 2);
			}

			return rsl;
		}

		static Bitmap CreateMaskRightSide ()
		{
			// 43 pixels hold two 21-pixel cells side by side: a checked box at x 1, and an
			// unchecked box at x 22 with a red cross drawn over it. These are the two halves
			// OnMouseDown tests.
			Bitmap rsl = new Bitmap (43, BITMAP_SIZE,System.Drawing.Imaging.PixelFormat.Format32bppRgb);

			using (Graphics canvas = Graphics.FromImage (rsl)) {
				canvas.DrawImage (SelectedBitmap,1,0);
				canvas.DrawImage (DeselectedBitmap,22,0);
				Pen p = new Pen (Color.Red, 1);
				canvas.DrawLine (p, 29, 6, 36, 13);
				canvas.DrawLine (p, 29, 7, 35, 13);
				canvas.DrawLine (p, 28, 7, 35, 14);
				canvas.DrawLine (p, 28, 13, 35, 6);
				canvas.DrawLine (p, 29, 13, 35, 7);
				canvas.DrawLine (p, 29, 14, 36, 7);
			}

			return rsl;
		}

		internal ParameterValidValues (int width, SpecialEdit control)
		{
			this.Font = new Font ("Segoe UI", 12, FontStyle.Regular, GraphicsUnit.Pixel);

			relatedControl = control;
			SetStyle (ControlStyles.StandardClick | ControlStyles.UserMouse | ControlStyles.StandardDoubleClick, false);
			SetStyle (ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.FixedWidth | ControlStyles.FixedHeight |
					  ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint, true);

			txtFormat.FormatFlags = StringFormatFlags.NoWrap | StringFormatFlags.LineLimit;
			txtFormat.Alignment = StringAlignment.Near;
			txtFormat.LineAlignment = StringAlignment.Center;
			txtFormat.Trimming = StringTrimming.None;
			txtFormat.HotkeyPrefix = System.Drawing.Text.HotkeyPrefix.None;

			SuspendLayout ();

			txtEdit = new PromptTextBox ()
			{
				Visible = true,
				AcceptsTab = false,
				AutoSize = false,
				WordWrap = false,
				BorderStyle = BorderStyle.None,
				PromptAlways = true,
				Parent = this,
				PromptText = "(filter ?,*)",
			};

			// Minimum 1 keeps row 0 out of the bar's range, and Top leaves the filter band above
			// the bar.
			vScroll = new VScrollBar ()
			{
				Top = 1 + rowSize ,
				Minimum = 1,
				Parent = this,
			};

			vScroll.Scroll += eventVScroll;

			// Init has to run before the child bounds are set because it fixes Width and Height.
			// The text box then gets Width - 71 pixels (21 + 43 + 7), which leaves room for both
			// masks.
			Init (0, 0, width, relatedControl.Parameter);
			txtEdit.SetBounds (24, 3, Width - BITMAP_SIZE - MaskRightSide.Width - 7, rowSize - 3);
			// Specifying only X and Height keeps the Top from the initializer, so the bar is
			// right-aligned and covers the list rows only.
			vScroll.SetBounds (Width - vScroll.Width - 1, 0, 0, Height - 2 - rowSize, BoundsSpecified.X | BoundsSpecified.Height);
			ResumeLayout ();
		}

		protected override void  Dispose (bool disposing)
		{
 			 if (disposing) {
							vScroll.Scroll -= eventVScroll;
							txtFormat.Dispose ();
							Font.Dispose ();

				// Copies the parameter's text back into the related edit as the list goes away.
				if (relatedControl != null) relatedControl.Text = relatedControl.Parameter.ToString ();
				relatedControl = null;
			}

			base.Dispose (disposing);
		}



		private void eventVScroll (object sender, ScrollEventArgs e)
		{
			if (vScrollValue != e.NewValue) {
				vScrollValue = e.NewValue;
				Refresh ();
			}
		}

		private void DrawMask (Graphics canvas)
		{
			canvas.DrawImage (MaskLeftSide, 1, 1);
			int maskWidth = 1;
			// The right mask with its mark and clear cells appears only for multi-item input;
			// otherwise a gray line closes the filter row's right edge.
			if (relatedControl.Parameter.InputMethod == ParameterConfig.INPUT_MULTI_ITEMS) {
				maskWidth = MaskRightSide.Width;
				canvas.DrawImage (MaskRightSide, Width - maskWidth, 1);
			} else {
				canvas.DrawLine (System.Drawing.Pens.Gray, Width - 1, 0, Width - 1, rowSize);
			}

			canvas.FillRectangle (Brushes.White, BITMAP_SIZE, 1, Width - maskWidth - BITMAP_SIZE,  rowSize-1);
			canvas.DrawLine (Pens.Gray, 1 , rowSize, Width+1, rowSize);
		}

		protected override void OnPaint (PaintEventArgs e)
		{
			DimensionSpace dim = relatedControl.Parameter.Dimension;

			bool isMultiSelection = relatedControl.Parameter.InputMethod == ParameterConfig.INPUT_MULTI_ITEMS;

			if (dim != null) {
				Graphics canvas = e.Graphics;
				DrawMask (canvas);

				Rectangle rect = new Rectangle (1, rowSize + 1, BITMAP_SIZE, BITMAP_SIZE);
				// The text column stops short of the scroll bar while it is visible, otherwise 2
				// pixels from the edge.
				Rectangle rectText = new Rectangle (BITMAP_SIZE + 1, rowSize + 1, Width - BITMAP_SIZE - (vScroll.Visible ? vScroll.Width : 2), rowSize);

				for (int i = vScrollValue; i < dim.LoadedRows; i++) {
					canvas.FillRectangle (i == selectedIndex ? Brushes.LightSteelBlue : Brushes.White, rectText);
					canvas.DrawString (dim.Caption [i], Font, Brushes.Black, rectText, txtFormat);

					Bitmap bmp = null;
					// State 0 means the row is chosen and gets the checked or filled glyph.
					if (dim.GetDisableState (i) == 0) bmp = isMultiSelection ? SelectedBitmap : RadioSelectedBitmap;
					else bmp = isMultiSelection ? DeselectedBitmap : RadioDeselectedBitmap;

					canvas.DrawImage (bmp, rect);
					rectText.Y += rowSize;
					rect.Y += rowSize;

					// Stops once the next row would extend below the control.
					if (rectText.Bottom > Height) break;
				}

				canvas.DrawLine (Pens.Gray, BITMAP_SIZE, rowSize, BITMAP_SIZE, Height - 1);
				canvas.DrawRectangle (Pens.Gray, 0, 0, Width - 1, Height - 1);
			}
		}

		private void Init (int x, int y, int width, ParameterConfig parameter)
		{
			// Counts the rows without row 0. The initial selection is the last row whose state is
			// 0, scanning downward, and it stays 0 when no row is chosen.
			visibleRows = parameter.Dimension.LoadedRows - 1;
			selectedIndex = visibleRows;
			while (selectedIndex > 0) {
				if (parameter.Dimension.GetDisableState (selectedIndex) == 0) break;
				selectedIndex--;
			}

			vScroll.Maximum = visibleRows;

			//  calculate a visibleRow size

			if (visibleRows > 12) visibleRows = 12;

			vScroll.LargeChange = visibleRows;

			vScrollValue = 1;

			CorrectToVisible ();
			// Example: 30 loaded rows give 29 visible rows, capped to 12, so the height is (12 +
			// 1) * 21 + 1 = 274; 5 loaded rows give 4 rows and a height of 106.
			SetBounds (x, y, width, (visibleRows + 1) * rowSize + 1);
		}

		protected override bool ProcessCmdKey (ref Message msg, Keys keyData)
		{
			if (relatedControl.Parameter == null) return false;

			switch (keyData) {
				case Keys.Space:
					// A Space right after a key that went to the text box is left to the text box,
					// so spaces can be typed into the filter.
					if (lastOperationInEditor) return false;

					if (relatedControl.Parameter.InputMethod == ParameterConfig.INPUT_MULTI_ITEMS) {
						// XOR with 1 flips the cursor row between chosen (0) and not chosen (1).
						relatedControl.Parameter.Dimension.SetDisableState (selectedIndex, relatedControl.Parameter.Dimension.GetDisableState (selectedIndex) ^ 1); 
						Refresh ();
					} else {
						(Parent as ParameterPopup).Close ();
					}
					break;
				// Ctrl+Enter clears every row matching the filter and Enter marks them; in single
				// mode Enter moves the choice to the next match.
				case Keys.Control | Keys.Enter:
					if (relatedControl.Parameter.InputMethod == ParameterConfig.INPUT_MULTI_ITEMS) ApplyMask (1);
					break;
				case Keys.Enter:
					ApplyMask (0);
					break;
				case Keys.Escape:
					(Parent as ParameterPopup).Close ();
					break;
				case Keys.Home:
					if ((selectedIndex > 0) || (vScrollValue > 0)) {
						// SetSelection clamps 0 up to 1, so Home selects row 1 and scrolls it to
						// the top.
						SetSelection (0);
						vScrollValue = selectedIndex;
						vScroll.Value = selectedIndex;
						Refresh ();
					}
				break;
				case Keys.End:
					// Acts unless the last row is already selected and the last page is showing.
					if ((selectedIndex != vScroll.Maximum) || (vScrollValue < vScroll.Maximum - vScroll.LargeChange + 1)) {
						SetSelection (vScroll.Maximum);
						CorrectToVisible ();
					}
					break;
				case Keys.Up:
					// When the selection was off screen, this key press only scrolls it into view.
					if (!CorrectToVisible () && (selectedIndex > 0)) {
						SetSelection (selectedIndex - 1);
						if (selectedIndex < vScrollValue) vScrollValue = selectedIndex;
						vScroll.Value = vScrollValue;
						Refresh ();
					}
					break;
				case Keys.Down:
					if (!CorrectToVisible () && (selectedIndex < vScroll.Maximum)) {
						SetSelection (selectedIndex + 1);
						// Keeps the selection on the bottom line: with 12 visible rows starting at
						// 1, moving from row 12 to row 13 sets the top to 2.
						if (selectedIndex >= vScrollValue + visibleRows) vScrollValue = selectedIndex - visibleRows + 1;
						vScroll.Value = vScrollValue;
						Refresh ();
					}
					break;
				case Keys.Prior:
					if ((selectedIndex != 0) || (vScrollValue != 0)) {
						// Paging moves one row less than a screen, 11 rows when 12 are visible.
						SetSelection (selectedIndex - (visibleRows - 1));
						if (selectedIndex < vScrollValue) vScrollValue = selectedIndex;
						else if (selectedIndex >= vScrollValue + visibleRows) vScrollValue = selectedIndex;
						vScroll.Value = vScrollValue;
						Refresh ();
					}
					break;
				case Keys.Next:
					if (selectedIndex < vScroll.Maximum) {
						SetSelection (selectedIndex + (visibleRows - 1));
						if (selectedIndex < vScrollValue) vScrollValue = selectedIndex;
						else if (selectedIndex >= vScrollValue + visibleRows) vScrollValue = selectedIndex - visibleRows + 1;
						vScroll.Value = vScrollValue;
						Refresh ();
					}
					break;
				default:
					lastOperationInEditor = true;
					return false;
				}

			// Every handled key clears the flag, so the next Space acts on the list again.
			lastOperationInEditor = false;
			return true;
		}


		protected override void OnMouseWheel (MouseEventArgs e)
		{
			base.OnMouseWheel (e);

			// A 120-unit wheel notch scrolls 6 rows, and wheel-up lowers the top row. The result
			// is clamped between 1 and the top of the last page.
			vScrollValue -= e.Delta / 20;
			if (vScrollValue <= 0) vScrollValue = 1;
			if (vScrollValue + vScroll.LargeChange > vScroll.Maximum) vScrollValue = vScroll.Maximum - visibleRows + 1;
			if (vScroll.Value != vScrollValue) {
				vScroll.Value = vScrollValue;
				Refresh ();
			}
		}

		private void ApplyMask (int state)
		{
			DimensionSpace dim = relatedControl.Parameter.Dimension;
			if (dim == null) return;

			bool isMonoSelection = relatedControl.Parameter.InputMethod != ParameterConfig.INPUT_MULTI_ITEMS;

			string []wordArray = dim.Caption;
			string mask = txtEdit.Text;

			// Wildcards become a regex: the text is escaped first so it stays literal, then ?
			// matches one character and * any run, anchored to the whole caption.
			if (mask.Contains ("*") || mask.Contains ("?")) {
				// Example: "a?c*" escapes to "a\?c\*" and becomes the pattern ^a.c.*$, which
				// matches both "abc" and "ABCD".
				mask = System.Text.RegularExpressions.Regex.Escape (mask);
				mask = mask.Replace ("\\?", ".");
				mask = mask.Replace ("\\*", ".*");

				System.Text.RegularExpressions.Regex rx = new System.Text.RegularExpressions.Regex ("^" + mask + "$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
				// In single mode the current choice is cleared first, so the loop sets exactly one
				// new one.
				if (isMonoSelection && (selectedIndex >= 0)) dim.SetDisableState (selectedIndex, 1);
				// Visits each row after the selection once, wrapping from the last row back to 1.
				// With 6 loaded rows and selection 4, j runs 5, 1, 2, 3, 4. In multi mode every
				// match gets the state, and the selection ends on the last match reached.
				for (int i = 1, j = selectedIndex; i < dim.LoadedRows; i++) {
					if (++j >= dim.LoadedRows) j = 1;
					if (rx.IsMatch (wordArray [j])) {
						dim.SetDisableState (selectedIndex = j, state);
						if (isMonoSelection) break;
					}
				}

			} else {
				if (isMonoSelection && (selectedIndex >= 0)) dim.SetDisableState (selectedIndex, 1);
				// use legacy mask processing
				for (int i = 1, j = selectedIndex; i < dim.LoadedRows; i++) {
					if (++j >= dim.LoadedRows) j = 1;
					// A plain mask is a case-insensitive substring test. An empty mask matches
					// every caption, so Enter with an empty filter marks all rows in multi mode.
					if (wordArray [j].IndexOf (mask, StringComparison.CurrentCultureIgnoreCase) >= 0) {
						dim.SetDisableState (selectedIndex = j, state);
						if (isMonoSelection) break;
					}
				}
			}

			CorrectToVisible ();
			this.Refresh ();
		}

		internal bool CorrectToVisible ()
		{
			// A selection of 0 means none is set, so nothing scrolls.
			if (selectedIndex > 0) {
				if ((selectedIndex < vScrollValue) || (selectedIndex >= vScrollValue + visibleRows)) {
					// Centres the selection: with 12 visible rows, selection 20 gives top 14. For
					// selection 28 of 29, the clamp turns 22 into 18 so the last page is full.
					vScrollValue = selectedIndex - (visibleRows >> 1);
					if (vScrollValue + visibleRows > vScroll.Maximum) vScrollValue = vScroll.Maximum - visibleRows + 1;
					if (vScrollValue <= 0) vScrollValue = 1;
					vScroll.Value = vScrollValue;
					Refresh ();
					// True tells the arrow keys that this press was used for scrolling.
					return true;
				}
			}

			return false;
		}

		private void SetSelection (int position)
		{
			// additional check
			if (position <= 0) position = 1;
			DimensionSpace d = relatedControl.Parameter.Dimension;
			// Clamps the target into 1..LoadedRows-1, so callers may pass overshooting values such
			// as 0 or an index past the end.
			if (position >= d.LoadedRows) position = d.LoadedRows - 1;

			if (relatedControl.Parameter.InputMethod == ParameterConfig.INPUT_MULTI_ITEMS) {
				selectedIndex = position;
				return;
			}

			// In single mode moving the selection also moves the choice: the old row gets 1 and
			// the new row gets 0.
			if (selectedIndex > 0) d.SetDisableState (selectedIndex, 1);
			d.SetDisableState (selectedIndex = position, 0);
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);

			// The first row band is the filter line, so row -1 is a click there; on its right mask,
			// drawn in multi-choice only, the left half selects matches and the right half clears them.
			int index = e.Y / rowSize - 1;
			if (index < 0) {
				// xDelta is the offset into the 43-pixel right mask. Below 21 it hits the checked
				// cell and marks matches; otherwise the crossed cell clears them.
				int xDelta = e.X - (Width - MaskRightSide.Width);
				if (xDelta >= 0 && relatedControl.Parameter.InputMethod == ParameterConfig.INPUT_MULTI_ITEMS) {
					ApplyMask (xDelta < BITMAP_SIZE? 0 : 1);
					Refresh ();
				}
			} else {
				// Example: a click at y = 30 gives row 30 / 21 - 1 = 0, the first visible row,
				// which is dimension row vScrollValue.
				SetSelection (index + vScrollValue);

				if (relatedControl.Parameter.InputMethod == ParameterConfig.INPUT_MULTI_ITEMS) {
					// Only a click in the glyph column toggles the row; a click on the text just
					// moves the cursor.
					if (e.X < BITMAP_SIZE) relatedControl.Parameter.Dimension.SetDisableState (selectedIndex, relatedControl.Parameter.Dimension.GetDisableState (selectedIndex) ^ 1);
					Refresh ();
				} else {
					(Parent as ParameterPopup).Close ();
				}
			}
		}

		private int rowSize = 21;
		/// <summary>
		/// Number of list rows on screen, at most 12, which also sets the paging step.
		/// </summary>
		private int visibleRows = 12;
		private SpecialEdit relatedControl;
		private PromptTextBox txtEdit;
		private VScrollBar vScroll;
		private StringFormat txtFormat = new StringFormat ();
		/// <summary>
		/// Dimension row painted at the top of the list, kept in step with vScroll.Value.
		/// </summary>
		private int vScrollValue;
		/// <summary>
		/// Cursor row in multi-item mode and the chosen row otherwise; 0 means none.
		/// </summary>
		private int selectedIndex;
		/// <summary>
		/// True after a key was passed on to the filter text box.
		/// </summary>
		private bool lastOperationInEditor;
	}
}
