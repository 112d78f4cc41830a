// Stand-in for the InForum framework's renderer (InForum.Document; a host that is not rebuilt): a
// plain view of a loaded data space (title, template and parameters, then an owner-drawn scrolling
// table of the shared table model; for a cube a "Notes" box holding the user's additions) and the
// file export (DocumentExport.cs).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using InForum.DataEngine;
using InForum.Document.Template.ExternalFormatedDocument;

namespace InForum.Document
{
    public class ReportView : Control
    {
        private readonly TextBox notes;
        private readonly bool hadAdditions;

        public ReportView(ExternalFormatedDocument document, DataSpace data)
        {
            BackColor = Color.White;
            ReportModel model = ReportModel.Build(document, data);
            // Docking goes from the last added control to the first: the table fills what is left.
            Controls.Add(new TablePanel(model) { Dock = DockStyle.Fill });
            if (model.IsCube)
            {
                hadAdditions = document.SerializedAdditionalData != null && document.SerializedAdditionalData.Length > 0;
                Panel bottom = new Panel { Dock = DockStyle.Bottom, Height = 130, Padding = new Padding(8, 4, 8, 8), BackColor = Color.White };
                notes = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true, Dock = DockStyle.Fill };
                if (hadAdditions)
                    notes.Text = Encoding.UTF8.GetString(document.SerializedAdditionalData);
                bottom.Controls.Add(notes);
                bottom.Controls.Add(new Label { Text = InForum.Resources.Text.Get("Notes"), Dock = DockStyle.Top, Height = 20, Font = new Font(Font, FontStyle.Bold) });
                Controls.Add(bottom);
            }
            if (model.Info.Count > 0)
                Controls.Add(new Label { Text = string.Join(Environment.NewLine, model.Info), Dock = DockStyle.Top, Height = model.Info.Count * (Font.Height + 2) + 6, Padding = new Padding(8, 0, 8, 4) });
            Controls.Add(new Label { Text = model.Title, Dock = DockStyle.Top, Height = 32, Padding = new Padding(6, 6, 6, 0), Font = new Font(Font.FontFamily, 13, FontStyle.Bold) });
        }

        /// <summary>The user's additions to a cube, kept in the document's SerializedAdditionalData.</summary>
        public byte[] Additions
        {
            get
            {
                if (notes == null || (notes.Text.Length == 0 && !hadAdditions))
                    return null;
                return Encoding.UTF8.GetBytes(notes.Text);
            }
        }

        /// <summary>Writes the file by its extension, or one file a value of the split column; gives the files written.</summary>
        public static List<string> Export(ExternalFormatedDocument document, DataSpace data, string file)
        {
            return Exporter.Export(document, data, file);
        }

        /// <summary>The tables drawn one after another; only the rows in view are painted.</summary>
        private class TablePanel : Panel
        {
            private const int Pad = 5, Indent = 14, Edge = 8;
            private readonly ReportModel model;
            private readonly Font bold;
            private readonly int line;
            /// <summary>A painted line: a table's caption, its header row (Row null) or a row.</summary>
            private class Line { public int Y, Table; public ModelRow Row; public bool Caption; }

            private readonly List<Line> lines = new List<Line>();
            private readonly List<float[]> widths = new List<float[]>();

            public TablePanel(ReportModel model)
            {
                this.model = model;
                BackColor = Color.White;
                AutoScroll = true;
                DoubleBuffered = true;
                ResizeRedraw = true;
                SetStyle(ControlStyles.Selectable, true);
                TabStop = true;
                bold = new Font(Font, FontStyle.Bold);
                line = Font.Height + 6;
                int y = Edge;
                using (Bitmap bitmap = new Bitmap(1, 1))
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    for (int t = 0; t < model.Tables.Count; t++)
                    {
                        ModelTable table = model.Tables[t];
                        widths.Add(Exporter.ColumnWidths(table, (s, b) => g.MeasureString(s, b ? bold : Font).Width, Pad, Indent).Select(w => (float)Math.Ceiling(w)).ToArray());
                        if (model.Tables.Count > 1)
                        {
                            lines.Add(new Line { Y = y, Table = t, Caption = true });
                            y += line;
                        }
                        lines.Add(new Line { Y = y, Table = t });
                        y += line;
                        foreach (ModelRow row in table.Rows)
                        {
                            lines.Add(new Line { Y = y, Table = t, Row = row });
                            y += line;
                        }
                        y += line;
                    }
                }
                float widest = widths.Count == 0 ? 0 : widths.Max(w => w.Sum());
                AutoScrollMinSize = new Size((int)widest + 2 * Edge, y);
            }

            protected override void OnMouseDown(MouseEventArgs e)
            {
                Focus();
                base.OnMouseDown(e);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                Graphics g = e.Graphics;
                g.TranslateTransform(AutoScrollPosition.X, AutoScrollPosition.Y);
                int top = e.ClipRectangle.Top - AutoScrollPosition.Y - line, bottom = e.ClipRectangle.Bottom - AutoScrollPosition.Y;
                StringFormat left = new StringFormat(StringFormatFlags.NoWrap) { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter };
                StringFormat right = new StringFormat(left) { Alignment = StringAlignment.Far };
                StringFormat over = new StringFormat(StringFormatFlags.NoWrap | StringFormatFlags.NoClip) { LineAlignment = StringAlignment.Center };
                foreach (Line l in lines)
                {
                    int y = l.Y;
                    if (y < top || y > bottom)
                        continue;
                    ModelTable table = model.Tables[l.Table];
                    ModelRow row = l.Row;
                    float[] w = widths[l.Table];
                    float total = w.Sum(), x = Edge;
                    if (l.Caption)
                    {
                        g.DrawString(table.Caption ?? string.Empty, bold, Brushes.Black, new RectangleF(x, y, Math.Max(total, 400), line), left);
                        continue;
                    }
                    if (row == null)
                        g.FillRectangle(Brushes.Gainsboro, x, y, total, line);
                    else if (row.Kind == RowKind.Group)
                        g.FillRectangle(Brushes.WhiteSmoke, x, y, total, line);
                    else if (row.Kind == RowKind.Total)
                        g.DrawLine(Pens.Black, x, y, x + total, y);
                    Font font = row == null || row.Kind != RowKind.Detail ? bold : Font;
                    for (int c = 0; c < w.Length; c++)
                    {
                        string text = row == null ? table.Headers[c] : c < row.Cells.Length ? ReportModel.Format(row.Cells[c]) : string.Empty;
                        float indent = Pad + (row != null && c == 0 ? row.Level * Indent : 0);
                        RectangleF cell = new RectangleF(x + indent, y, Math.Max(1, w[c] - indent - Pad), line);
                        if (row != null && row.Kind == RowKind.Group)
                            g.DrawString(text, font, Brushes.Black, cell, over);
                        else
                            g.DrawString(text, font, Brushes.Black, cell, row != null && table.Numeric[c] ? right : left);
                        x += w[c];
                    }
                    g.DrawLine(Pens.Gainsboro, Edge, y + line - 1, Edge + total, y + line - 1);
                }
            }
        }
    }
}
