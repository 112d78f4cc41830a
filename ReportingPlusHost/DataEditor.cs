/*
 * Builds one owner-drawn input cell for a single parameter. DataEditor paints a caption, a framed
 * box and, on its right edge, a drop-down arrow or a "..." file button. It hosts a borderless
 * SpecialEdit text box inside that frame. SpecialEdit holds the ParameterConfig and writes or
 * tests typed text against it on every change, turning red when the text is rejected. Clicks, F4
 * and Return open a list popup or a file dialog, or move focus on. ApplyParameter later asks the
 * same ParameterConfig object to accept its current value.
 */
using InForum.DataEngine;
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace ReportingPlusHost
{
    class DataEditor : Control, IParameterApply
    {
        /// <summary>
        /// Pixels reserved at the right edge for the arrow or file button; OnPaint draws the button
        /// there and OnLayout narrows the text box by the same amount, so the two stay aligned.
        /// </summary>
        internal const int COMBO_SIZE = 20;

        private SpecialEdit editor;

        internal DataEditor(ParameterConfig param)
        {
            TabStop = false;
            // With Opaque and AllPaintingInWmPaint there is no background erase, so OnPaint must
            // fill the whole client area itself; ResizeRedraw repaints on resize so the button
            // follows the right edge.
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint, true);

            this.Controls.Add(editor = new SpecialEdit(param));
            // New parameters are shown in red.
            if (editor.IsNew) editor.ForeColor = Color.Red;
        }
        /// <summary>
        /// Draws the arrow box from y=15, 24 pixels high, which matches the frame that OnPaint
        /// draws from y=15. Without visual styles it draws a gray box with a small triangle by
        /// hand.
        /// </summary>
        private void DrawCombo(Graphics canvas, int xPosition)
        {
            if (ComboBoxRenderer.IsSupported)
            {
                ComboBoxRenderer.DrawDropDownButton(canvas, new Rectangle(xPosition, 15, COMBO_SIZE, 24), ComboBoxState.Normal);
            }
            else
            {
                var rect = new Rectangle(xPosition, 15, COMBO_SIZE, 24);
                canvas.FillRectangle(SystemBrushes.Control, rect);
                canvas.DrawRectangle(SystemPens.ControlDark, rect.X, rect.Y, rect.Width - 1, rect.Height - 1);
                // For rect.X = x the points are (x+6,25), (x+14,25) and (x+9,29): a downward arrow
                // roughly centred in the 20-pixel box.
                canvas.FillPolygon(SystemBrushes.ControlDarkDark, new Point[] {
                        new Point(rect.X + 6, rect.Y+10),
                        new Point(rect.X + 14, rect.Y + 10),
                        new Point(rect.X + 9, rect.Y + 14)
                    });
            }
        }
        private void DrawButton(Graphics canvas, int xPosition)
        {
            // The file button is 21 by 26 pixels at y=14, one pixel wider and taller on each side
            // than the combo arrow box.
            ButtonRenderer.DrawButton(canvas, new Rectangle(xPosition, 14, 21, 26), "...", this.Font, false, PushButtonState.Normal);
        }
        /// <summary>
        /// Caption at y=0, frame from y=15 spanning 24 pixels (DrawRectangle with height 23). The
        /// caption is gray when disabled, red for new parameters and black otherwise.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            var canvas = e.Graphics;
            canvas.FillRectangle(Brushes.White, 0, 0, Width, Height);
            string description = editor.Description;
            if (!string.IsNullOrEmpty(description))
            {
                // Adds a colon only when one is missing: "Year" becomes "Year:", while "Year:" is
                // left as is.
                if (description[description.Length - 1] != ':')
                    description += ":";
            }
            canvas.DrawString(description, Font, Enabled ? (editor.IsNew ? Brushes.Red : Brushes.Black) : SystemBrushes.ControlDark, 0f, 0f);
            // When a parameter is both a list and a file input, both buttons are drawn at the same
            // x and the file button covers the arrow.
            if (editor.IsCombo) DrawCombo(canvas, Width - COMBO_SIZE);
            if (editor.IsFile) DrawButton(canvas, Width - COMBO_SIZE);
            canvas.DrawRectangle(SystemPens.ControlDark, 0, 15, Width - 1, 23);
        }
        protected override void OnLayout(LayoutEventArgs levent)
        {
            int width = Width;
            if (editor.IsCombo || editor.IsFile) width -= COMBO_SIZE;
            // Only location and width are applied, so the height of 0 is ignored and the text box
            // keeps its own height, centred in a 26-pixel band below the caption. For example, an
            // 18-pixel box gives y = 15 + 4 = 19, and Width 300 with a button gives 300 - 20 - 6 =
            // 274.
            editor.SetBounds(3, 15 + (26 - editor.Height) / 2, width - 6, 0, BoundsSpecified.Location | BoundsSpecified.Width);
        }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            // A click anywhere on the cell tries both actions. DropDown always focuses the box and
            // then returns unless there is a list of more than one row; ChooseFile returns unless
            // the input method is file.
            editor.DropDown();
            editor.ChooseFile();
        }
        internal SpecialEdit InternalEditor { get { return editor; } }
        /// <summary>
        /// SpecialEdit has usually pushed the text into the parameter already, so this only reports
        /// whether the parameter accepts its current value.
        /// </summary>
        public bool ApplyParameter()
        {
            return editor.Parameter.AcceptValue();
        }
        public ParameterConfig Parameter
        {
            get { return editor.Parameter; }
        }
        /// <summary>
        /// Set by ParameterEditor.ActivateParameters; ParameterEditor's layout shows only active
        /// editors.
        /// </summary>
        public bool IsActive { get; set; }
    }

    /// <summary>
    /// Text box bound to one ParameterConfig; its Parent is expected to be the hosting DataEditor,
    /// whose own parent handles focus moves.
    /// </summary>
    class SpecialEdit : TextBox
    {
        private ParameterConfig parameter;
        /// <summary>
        /// When true, Return sets the top-level form's DialogResult to OK instead of moving to the
        /// next control.
        /// </summary>
        internal bool SendOK = false;

        internal SpecialEdit(ParameterConfig param)
        {
            parameter = param;
            // Strings and parameters with a value list are left-aligned; all other data types are
            // right-aligned.
            TextAlign = parameter.DataType == (int)ColumnBase.ExternalTypeEnum.String || parameter.Dimension != null ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            this.BorderStyle = BorderStyle.None;
            this.Font = new Font("Segoe UI Semibold", 13, FontStyle.Regular, GraphicsUnit.Pixel);
            this.Text = param.ToString();
        }
        internal bool IsCombo { get { return parameter.Dimension != null; } }
        internal bool IsFile { get { return parameter.InputMethod == ParameterConfig.INPUT_FILE; } }
        internal string Description { get { return parameter.Description; } }
        internal ParameterConfig Parameter { get { return parameter; } }
        internal bool IsNew { get { return (parameter.IsChanged & ParameterFlag.NEW) != 0; } }
        internal void DropDown()
        {
            this.Focus();
            // The popup opens only when the list has more than one loaded row; the box is focused
            // either way.
            if (parameter.Dimension == null || parameter.Dimension.LoadedRows <= 1) return;
            // The popup is placed at the bottom-left corner of the hosting cell, in screen
            // coordinates, and matches the cell's width.
            var pos = this.Parent.PointToScreen(new Point(0, this.Parent.Height));
            ParameterPopup.ShowPopup(pos.X, pos.Y, new ParameterValidValues(this.Parent.Width, this));
        }
        /// <summary>
        /// A leading ".\" is expanded against the current directory to seed the dialog's folder. A
        /// chosen file under the current directory is written back in that short form, so a file in
        /// subfolder data becomes ".\data\name".
        /// </summary>
        internal void ChooseFile()
        {
            if (!IsFile) return;
            var fileName = this.Text;
            var currentDir = Environment.CurrentDirectory + "\\";
            if (fileName.StartsWith(".\\")) fileName = currentDir + fileName.Substring(2);
            var dlg = new OpenFileDialog()
            {
                RestoreDirectory = true,
                InitialDirectory = string.IsNullOrEmpty(fileName) ? string.Empty : Path.GetDirectoryName(fileName),
                FileName = this.Text,
            };
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                fileName = dlg.FileName;
                if (fileName.StartsWith(currentDir)) fileName = ".\\" + fileName.Substring(currentDir.Length);
                this.Text = fileName;
            }
            dlg.Dispose();
        }
        /// <summary>
        /// List parameters are checked with TrySetValue without being stored; plain parameters
        /// store the raw text and then test it.
        /// </summary>
        protected override void OnTextChanged(EventArgs e)
        {
            if (parameter.Dimension != null)
            {
                // Multi-item text is never validated while typing; the keys that would change it
                // are swallowed in ProcessCmdKey.
                if (parameter.InputMethod == ParameterConfig.INPUT_MULTI_ITEMS) return;

                var accepted = parameter.TrySetValue(this.Text);
                // Black only when the accepted form equals the typed text exactly; a null or
                // differently formed result shows red until Return replaces the text.
                this.ForeColor = accepted == null ? Color.Red : accepted == this.Text ? Color.Black : Color.Red;
            }
            else
            {
                parameter.Value = this.Text;
                this.ForeColor = parameter.AcceptValue() ? Color.Black : Color.Red;
            }
        }
        /// <summary>
        /// F4 opens the list. Return completes list input or moves on. For multi-item lists every
        /// key is consumed here, so the box cannot be typed into.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.F4)
            {
                DropDown();
                return true;
            }
            else if (keyData == Keys.Return)
            {
                if (parameter.Dimension != null)
                {
                    var accepted = parameter.TrySetValue(this.Text);
                    // If the list maps the text to another value, that value is stored and put
                    // into the box, and focus stays put; a second Return then passes this test and
                    // moves on.
                    if (accepted != null && accepted != this.Text)
                    {
                        parameter.SetValue(accepted);
                        this.Text = accepted;
                        return true;
                    }
                }
                if (SendOK)
                {
                    var frm = this.TopLevelControl as Form;
                    if (frm != null) frm.DialogResult = DialogResult.OK;
                }
                else this.Parent.Parent.SelectNextControl(this, true, true, true, true);
                return true;
            }
            else if (parameter.Dimension != null && parameter.InputMethod == ParameterConfig.INPUT_MULTI_ITEMS)
            {
                // Shift bits are stripped so Shift alone leaves None and does nothing, while
                // Shift+Tab moves backward and plain Tab moves forward; any other key opens the
                // list.
                var shmask = keyData & (Keys.Shift | Keys.ShiftKey);
                keyData ^= shmask;
                if (keyData != Keys.None)
                {
                    if (keyData == Keys.Tab) this.Parent.Parent.SelectNextControl(this, shmask != Keys.Shift, true, true, true);
                    else DropDown();
                }
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }

}
