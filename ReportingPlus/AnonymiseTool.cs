/*
 * Replaces the text of one dimension's captions, or of one column's string values, with characters
 * taken from a pattern, and previews the first 20 entries before anything is applied. Pattern
 * edits, radio switches and list selections all lead to RefreshExample, which fills the original
 * and anonymised text boxes through Anonymise. Action_Click applies the same transformation in
 * place to the arrays of the shared DataSpace. The pattern is kept in a static field, so the
 * dialog offers the last pattern used again the next time it opens in the same process.
 */
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Reflection;
using System.ComponentModel;

using InForum.Resources;
using InForum.DataEngine;

namespace ReportingPlus
{
    /// <summary>
    /// Dialog to anonymise dimension captions or column strings
    /// </summary>
    class AnonymiseTool : Form
    {
        // Initial template
        private static string TEMPLATE = "00000***00#";

        // Space that is anonimizing
        DataSpace dataSpace;

        /// <summary>
        /// Choose dimension for anonimizing
        /// </summary>
        private RadioButton dimRadio;
        /// <summary>
        /// Items are added one per loaded dimension in order, so SelectedIndex maps directly onto
        /// dataSpace.Dimensions.
        /// </summary>
        private ComboBox dimensions;

        /// <summary>
        /// Choose column for anonimizing
        /// </summary>
        private RadioButton colRadio;
        /// <summary>
        /// Every loaded column gets an item, with columns that can't be anonymised shown as "---",
        /// so SelectedIndex maps directly onto dataSpace.Columns.
        /// </summary>
        private ComboBox columns;

        /// <summary>
        /// Preview of data
        /// </summary>
        private TextBox source;
        private TextBox example;

        /// <summary>
        /// New patern of data
        /// </summary>
        private TextBox patern;
        private Button action;
        /// <summary>
        /// The current pattern as characters. It is never empty, because Patern_TextChanged
        /// replaces an empty text with "0".
        /// </summary>
        private char[] strPattern;

        /// <summary>
        /// Create anonimize tool for dimension or column
        /// </summary>
        internal AnonymiseTool(DataSpace dataSpace)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            Text = InForum.Resources.Text.GetLocal(asm, "GRAnonymise");
            MinimizeBox = false;
            MaximizeBox = false;
            Font = new Font("SegoeUI", 9.0f);

            this.dataSpace = dataSpace;
            BackColor = Color.White;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ClientSize = new Size(720, 384);

            // Patern title
            Label l = new Label { Text = InForum.Resources.Text.GetLocal(asm, "ANPattern") };
            l.SetBounds(10, 10, 260, 16);
            Controls.Add(l);

            // Patern of data
            patern = new TextBox { BorderStyle = BorderStyle.FixedSingle };
            patern.SetBounds(10, 28, 260, 24);
            patern.TextChanged += new EventHandler(Patern_TextChanged);
            // Setting Text fires Patern_TextChanged while the other controls are still null. That
            // handler fills strPattern, and RefreshExample returns early because of its null
            // checks.
            patern.Text = TEMPLATE;
            Controls.Add(patern);

            // Choose dimension
            dimRadio = new RadioButton { Text = InForum.Resources.Text.GetLocal(asm, "ANDim") };
            dimRadio.CheckedChanged += new EventHandler(Radio_CheckedChanged);
            dimRadio.SetBounds(10, 80, 260, 22);
            Controls.Add(dimRadio);

            // Dimensions if any
            dimensions = new ComboBox();
            dimensions.SetBounds(10, 104, 260, 25);
            dimensions.DropDownStyle = ComboBoxStyle.DropDownList;

            // Add any dimension name
            for (int n = 0; n < dataSpace.LoadedDimensions; n++)
            {
                dimensions.Items.Add(dataSpace.Dimensions[n].Text);
            }

            dimensions.SelectedIndexChanged += new EventHandler(Dimensions_SelectedIndexChanged);
            Controls.Add(dimensions);

            // Choose column
            colRadio = new RadioButton { Text = InForum.Resources.Text.GetLocal(asm, "ANColumn") };
            colRadio.CheckedChanged += new EventHandler(Radio_CheckedChanged);
            colRadio.SetBounds(10, 150, 260, 22);
            Controls.Add(colRadio);

            // Column list
            columns = new ComboBox();
            columns.SetBounds(10, 174, 260, 25);
            columns.DropDownStyle = ComboBoxStyle.DropDownList;

            // Add any column name
            for (int n = 0; n < dataSpace.LoadedColumns; n++)
            {
                ColumnBase col = dataSpace.Columns[n];
                // Only columns that hold strings and have no formula are listed by name. The
                // others still get a "---" entry so the indexes stay aligned.
                bool colAllowed = col.stringData != null && col.Formula == null;
                columns.Items.Add(colAllowed ? col.Text + "(" + col.Space.Text + ")" : "---");
            }

            columns.SelectedIndexChanged += new EventHandler(Columns_SelectedIndexChanged);
            Controls.Add(columns);

            // Anonimize action
            action = new Button();
            action.Text = InForum.Resources.Text.GetLocal(asm, "ANApply");
            action.Click += new EventHandler(Action_Click);
            action.SetBounds(10, 298, 260, 32);
            Controls.Add(action);

            // Close form button
            Button b = new Button { Text = InForum.Resources.Text.GetLocal(asm, "ANClose"), DialogResult = DialogResult.OK };
            b.SetBounds(600, 342, 100, 30);
            Controls.Add(b);

            l = new Label { Text = InForum.Resources.Text.GetLocal(asm, "ANFrom") };
            l.SetBounds(280, 10, 100, 16);
            Controls.Add(l);

            // Data from real space
            source = new TextBox { BorderStyle = BorderStyle.FixedSingle, Multiline = true, WordWrap = false };
            source.SetBounds(280, 28, 200, 300);
            Controls.Add(source);

            l = new Label { Text = InForum.Resources.Text.GetLocal(asm, "AnTo") };
            l.SetBounds(500, 10, 100, 16);
            Controls.Add(l);

            // Anonimized data
            example = new TextBox { BorderStyle = BorderStyle.FixedSingle, Multiline = true, WordWrap = false };
            example.SetBounds(500, 28, 200, 300);
            Controls.Add(example);

            // Select dimension tool
            dimRadio.Checked = true;
            dimensions.SelectedIndex = dimensions.Items.Count > 0 ? 0 : -1;
            columns.SelectedIndex = columns.Items.Count > 0 ? 0 : -1;
        }

        /// <summary>
        /// Adopt new pattern string
        /// </summary>
        private void Patern_TextChanged(Object sender, EventArgs e)
        {
            string pattern = patern.Text;
            if (pattern.Length == 0)
            {
                // A lone '0' keeps every character, so an empty pattern changes nothing.
                pattern = "0";
            }
            strPattern = pattern.ToCharArray();
            RefreshExample();
        }

        /// <summary>
        /// Switch dimension selector
        /// </summary>
        private void Radio_CheckedChanged(Object sender, EventArgs e)
        {
            dimensions.Enabled = dimRadio.Checked;
            columns.Enabled = colRadio.Checked;
            RefreshExample();
        }

        /// <summary>
        /// Select dimension
        /// </summary>
        private void Dimensions_SelectedIndexChanged(Object sender, EventArgs e)
        {
            RefreshExample();
        }

        /// <summary>
        /// Select Column
        /// </summary>
        private void Columns_SelectedIndexChanged(Object sender, EventArgs e)
        {
            RefreshExample();
        }

        /// <summary>
        /// Refresh data in view
        /// </summary>
        private void RefreshExample()
        {
            // Dialog may be not initialized yet
            if (dimRadio == null || colRadio == null || dimensions == null || columns == null || source == null || example == null)
            {
                return;
            }

            int rows;
            StringBuilder src = new StringBuilder();
            StringBuilder dst = new StringBuilder();

            // Anonimize dimension sources if any
            if (dimRadio.Checked)
            {
                if (dimensions.SelectedIndex < 0)
                {
                    return;
                }

                DimensionSpace d = dataSpace.Dimensions[dimensions.SelectedIndex];
                // The preview is capped at 20 rows; a dimension with 5 loaded rows shows all 5.
                rows = d.LoadedRows > 20 ? 20 : d.LoadedRows;
                for (int n = 0; n < rows; n++)
                {
                    string s = d.Caption[n];
                    src.AppendLine(s);
                    dst.AppendLine(Anonymise(s));
                }
            }

            // Otherwise anonimize string values within column
            else
            {
                if (columns.SelectedIndex < 0)
                {
                    return;
                }

                ColumnBase c = dataSpace.Columns[columns.SelectedIndex];
                // A column without string data returns before the boxes are assigned, so they keep
                // the text they already showed.
                if (c.stringData == null)
                {
                    return;
                }

                rows = c.stringData.Length > 20 ? 20 : c.stringData.Length;
                for (int n = 0; n < rows; n++)
                {
                    string s = c.stringData[n];
                    // Null or empty values are skipped, so the preview can show fewer lines than
                    // the 20 rows it scans.
                    if (!String.IsNullOrEmpty(s))
                    {
                        src.AppendLine(s);
                        dst.AppendLine(Anonymise(s));
                    }
                }
            }
            source.Text = src.ToString();
            example.Text = dst.ToString();
        }

        /// <summary>
        /// Anonymise space
        /// </summary>
        private void Action_Click(object sender, EventArgs e)
        {
            if (dimRadio == null || colRadio == null || dimensions == null || columns == null || source == null || example == null)
            {
                return;
            }

            // Anonimize dimension sources if any
            if (dimRadio.Checked)
            {
                if (dimensions.SelectedIndex < 0)
                {
                    return;
                }

                DimensionSpace d = dataSpace.Dimensions[dimensions.SelectedIndex];
                // Unlike the preview, every loaded caption is rewritten, not just the first 20.
                for (int n = 0; n < d.LoadedRows; n++)
                {
                    d.Caption[n] = Anonymise(d.Caption[n]);
                }
            }

            // Otherwise anonimize string values within column
            else
            {
                // Formula columns are refused here even when they hold string data.
                if (columns.SelectedIndex < 0 || dataSpace.Columns[columns.SelectedIndex].Formula != null)
                {
                    return;
                }

                string[] colData = dataSpace.Columns[columns.SelectedIndex].stringData;
                if (colData == null)
                {
                    return;
                }

                for (int n = 0; n < colData.Length; n++)
                {
                    if (!String.IsNullOrEmpty(colData[n]))
                    {
                        // Values are replaced inside the column's own array, so the change stays
                        // in this data space.
                        colData[n] = Anonymise(colData[n]);
                    }
                }
            }
            // Applying the same pattern a second time gives the same text, so after this refresh
            // the source and example boxes match.
            RefreshExample();
        }

        /// <summary>
        /// Transform string according to acceptable pattern
        /// </summary>
        private string Anonymise(string input)
        {
            // The literal "(undefined)" caption is returned unchanged.
            if (input == "(undefined)")
            {
                return input;
            }

            // Get access to raw data
            char[] arr = input.ToCharArray();
            int max = arr.Length;
            for (int n = 0; n < max; n++)
            {
                // Each position takes the pattern character at the same index, and past the end of
                // the pattern the last character repeats. A '0' keeps the input character and any
                // other character replaces it. For example, pattern "00#" turns "Smith" into
                // "Sm###", and the length never changes.
                char patt = (n < strPattern.Length) ? strPattern[n] : strPattern[strPattern.Length - 1];
                if (patt != '0')
                {
                    arr[n] = patt;
                }
            }
            return new string(arr);
        }

        /// <summary>
        /// Save current pattern for next usage
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            // The raw text is stored in the static TEMPLATE, even when empty, so the next
            // AnonymiseTool opened in this process starts with it.
            TEMPLATE = patern.Text;
            base.OnClosing(e);
        }
    }
}
