// Stand-in for the InForum framework's renderer (a host that is not rebuilt): writes a document's
// table model to .csv (UTF-8, ';'), .xlsx (NPOI), .pdf (PDFsharp with a font resolver reading TTF
// files from the system) or the document with its data to .i3egl; with a split column, one file per
// value of that column.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using InForum.DataEngine;
using InForum.Document.Template.ExternalFormatedDocument;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace InForum.Document
{
    internal static class Exporter
    {
        public static List<string> Export(ExternalFormatedDocument document, DataSpace data, string file)
        {
            string extension = Path.GetExtension(file).ToLowerInvariant();
            if (extension != ".csv" && extension != ".xlsx" && extension != ".pdf" && extension != ".i3egl")
                throw new ArgumentException("Cannot export to a file of the extension '" + Path.GetExtension(file) + "'.", "file");
            List<string> files = new List<string>();
            if (string.IsNullOrEmpty(document.SplitColumn))
            {
                Write(document, data, file, extension);
                files.Add(file);
                return files;
            }
            string folder = Path.GetDirectoryName(Path.GetFullPath(file));
            string stem = Path.GetFileNameWithoutExtension(file);
            foreach (KeyValuePair<string, DataSpace> part in Split(data, document.SplitColumn))
            {
                files.Add(Path.Combine(folder, stem + " " + SafeName(part.Key) + Path.GetExtension(file)));
                Write(document, part.Value, files[files.Count - 1], extension);
            }
            if (extension == ".i3egl")
                document.Data = data;
            return files;
        }

        private static void Write(ExternalFormatedDocument document, DataSpace data, string file, string extension)
        {
            if (extension == ".i3egl")
            {
                // A report file opens as a report, not as a run writing to where it was written.
                document.OutputFile = null;
                document.Data = data;
                using (XmlTextWriter writer = new XmlTextWriter(file, new UTF8Encoding(false)))
                    document.WriteToXml(writer);
                return;
            }
            ReportModel model = ReportModel.Build(document, data);
            if (extension == ".csv")
                WriteCsv(model, file);
            else if (extension == ".xlsx")
                WriteXlsx(model, file);
            else
                WritePdf(model, file);
        }

        /// <summary>The value with the characters that Windows or this system forbid in file names replaced.</summary>
        private static string SafeName(string value)
        {
            if (string.IsNullOrEmpty(value))
                return "_";
            char[] name = value.ToCharArray();
            for (int n = 0; n < name.Length; n++)
                if (name[n] < ' ' || "<>:\"/\\|?*".IndexOf(name[n]) >= 0 || Array.IndexOf(Path.GetInvalidFileNameChars(), name[n]) >= 0)
                    name[n] = '_';
            return new string(name).TrimEnd('.', ' ');
        }

        /// <summary>
        /// (value, data space with only its rows) per distinct value of the column, in the column's
        /// order; measure spaces without the column are kept whole.
        /// </summary>
        private static List<KeyValuePair<string, DataSpace>> Split(DataSpace data, string column)
        {
            Dictionary<MeasureSpace, ReportModel.Col> by = new Dictionary<MeasureSpace, ReportModel.Col>();
            foreach (MeasureSpace m in data.Measures)
            {
                ColumnBase c = m.Columns.Find(x => string.Equals(x.Text, column, StringComparison.OrdinalIgnoreCase));
                if (c != null)
                    by[m] = new ReportModel.Col(c, data);
            }
            if (by.Count == 0)
                throw new ArgumentException("The split column '" + column + "' is not in the data.");
            List<string> values = new List<string>();
            foreach (KeyValuePair<MeasureSpace, ReportModel.Col> s in by)
                foreach (int r in Enumerable.Range(0, s.Key.Rows).OrderBy(r => s.Value.Key(r), ReportModel.KeyComparer.Instance))
                    if (!values.Contains(s.Value.Cell(r)))
                        values.Add(s.Value.Cell(r));
            List<KeyValuePair<string, DataSpace>> parts = new List<KeyValuePair<string, DataSpace>>();
            foreach (string value in values)
            {
                DataSpace part = new DataSpace { Dimensions = data.Dimensions, ExtendedMacroValue = data.ExtendedMacroValue };
                foreach (MeasureSpace m in data.Measures)
                {
                    ReportModel.Col c;
                    int[] rows = by.TryGetValue(m, out c) ? Enumerable.Range(0, m.Rows).Where(r => c.Cell(r) == value).ToArray() : Enumerable.Range(0, m.Rows).ToArray();
                    part.Measures.Add(Filter(m, rows));
                }
                parts.Add(new KeyValuePair<string, DataSpace>(value, part));
            }
            return parts;
        }

        private static MeasureSpace Filter(MeasureSpace m, int[] rows)
        {
            MeasureSpace copy = new MeasureSpace { Text = m.Text, Rows = rows.Length };
            foreach (ColumnBase c in m.Columns)
                copy.Columns.Add(new ColumnBase
                {
                    Text = c.Text, Formula = c.Formula, ExternalType = c.ExternalType, Dimension = c.Dimension, Space = copy,
                    stringData = c.stringData != null ? rows.Select(r => c.stringData[r]).ToArray() : null,
                    doubleData = c.doubleData != null ? rows.Select(r => c.doubleData[r]).ToArray() : null,
                });
            return copy;
        }

        /// <summary>Each table with its header row, tables parted by an empty line; numbers raw.</summary>
        private static void WriteCsv(ReportModel model, string file)
        {
            using (StreamWriter w = new StreamWriter(file, false, new UTF8Encoding(true)))
            {
                for (int t = 0; t < model.Tables.Count; t++)
                {
                    ModelTable table = model.Tables[t];
                    if (t > 0)
                        w.WriteLine();
                    w.WriteLine(string.Join(";", table.Headers.Select(CsvField)));
                    foreach (ModelRow row in table.Rows)
                        w.WriteLine(string.Join(";", row.Cells.Select(c => CsvField(c is double ? ((double)c).ToString(CultureInfo.CurrentCulture) : c as string))));
                }
            }
        }

        private static string CsvField(string text)
        {
            text = text ?? string.Empty;
            return text.IndexOfAny(new[] { ';', '"', '\r', '\n' }) < 0 ? text : "\"" + text.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>A sheet per table: bold header row, numbers as numeric cells, group rows bold and indented.</summary>
        private static void WriteXlsx(ReportModel model, string file)
        {
            XSSFWorkbook book = new XSSFWorkbook();
            IFont boldFont = book.CreateFont();
            boldFont.IsBold = true;
            ICellStyle bold = book.CreateCellStyle();
            bold.SetFont(boldFont);
            ICellStyle number = book.CreateCellStyle();
            number.DataFormat = book.CreateDataFormat().GetFormat("#,##0.##");
            ICellStyle boldNumber = book.CreateCellStyle();
            boldNumber.CloneStyleFrom(number);
            boldNumber.SetFont(boldFont);
            Dictionary<int, ICellStyle> indents = new Dictionary<int, ICellStyle>();
            List<string> names = new List<string>();
            foreach (ModelTable table in model.Tables)
            {
                string name = SheetName(table.Caption, names);
                ISheet sheet = book.CreateSheet(name);
                int[] widths = table.Headers.Select(h => (h ?? string.Empty).Length).ToArray();
                IRow header = sheet.CreateRow(0);
                for (int c = 0; c < table.Headers.Count; c++)
                {
                    ICell cell = header.CreateCell(c);
                    cell.SetCellValue(table.Headers[c]);
                    cell.CellStyle = bold;
                }
                for (int r = 0; r < table.Rows.Count; r++)
                {
                    ModelRow row = table.Rows[r];
                    bool strong = row.Kind != RowKind.Detail;
                    IRow line = sheet.CreateRow(r + 1);
                    for (int c = 0; c < row.Cells.Length; c++)
                    {
                        object value = row.Cells[c];
                        if (value == null)
                            continue;
                        ICell cell = line.CreateCell(c);
                        if (value is double)
                        {
                            cell.SetCellValue((double)value);
                            cell.CellStyle = strong ? boldNumber : number;
                        }
                        else
                        {
                            cell.SetCellValue((string)value);
                            int key = (strong ? 100 : 0) + (c == 0 ? row.Level : 0);
                            if (key > 0 && !indents.ContainsKey(key))
                            {
                                ICellStyle style = book.CreateCellStyle();
                                style.Indention = (short)(key % 100);
                                if (strong)
                                    style.SetFont(boldFont);
                                indents[key] = style;
                            }
                            if (key > 0)
                                cell.CellStyle = indents[key];
                        }
                        widths[c] = Math.Max(widths[c], ReportModel.Format(value).Length + (c == 0 ? row.Level * 2 : 0));
                    }
                }
                for (int c = 0; c < widths.Length; c++)
                    sheet.SetColumnWidth(c, Math.Min(255, widths[c] + 3) * 256);
                sheet.CreateFreezePane(0, 1);
            }
            if (model.Tables.Count == 0)
                book.CreateSheet(SheetName(model.Title, names));
            using (FileStream stream = File.Create(file))
                book.Write(stream);
        }

        private static string SheetName(string caption, List<string> used)
        {
            string name = string.IsNullOrEmpty(caption) ? "Sheet" : caption;
            foreach (char c in "[]:*?/\\")
                name = name.Replace(c, '_');
            name = name.Length > 28 ? name.Substring(0, 28) : name;
            string unique = name;
            for (int n = 2; used.Contains(unique, StringComparer.OrdinalIgnoreCase); n++)
                unique = name + " " + n;
            used.Add(unique);
            return unique;
        }

        /// <summary>
        /// Title, template and parameter lines, then the tables with their header row repeated on
        /// every page; A4, landscape when the widest table needs it, smaller type when still too
        /// wide, and past that the columns in parts one below the other (the first one repeated).
        /// </summary>
        private static void WritePdf(ReportModel model, string file)
        {
            SystemFontResolver.Install();
            const double margin = 40, pad = 4, indent = 10;
            double size = 9;
            XPdfFontOptions unicode = new XPdfFontOptions(PdfFontEncoding.Unicode);
            XFont font = new XFont(SystemFontResolver.Family, size, XFontStyleEx.Regular, unicode);
            XFont bold = new XFont(SystemFontResolver.Family, size, XFontStyleEx.Bold, unicode);
            List<double[]> widths;
            using (PdfDocument scratch = new PdfDocument())
            using (XGraphics measure = XGraphics.FromPdfPage(scratch.AddPage()))
                widths = model.Tables.Select(t => ColumnWidths(t, (s, b) => measure.MeasureString(s, b ? bold : font).Width, pad, indent)).ToList();
            double widest = widths.Count == 0 ? 0 : widths.Max(w => w.Sum());
            double pageWidth = 595, pageHeight = 842;
            if (widest > pageWidth - 2 * margin)
            {
                pageWidth = 842;
                pageHeight = 595;
            }
            double scale = Math.Max(0.5, Math.Min(1, (pageWidth - 2 * margin) / Math.Max(1, widest)));
            if (scale < 1)
            {
                size *= scale;
                font = new XFont(SystemFontResolver.Family, size, XFontStyleEx.Regular, unicode);
                bold = new XFont(SystemFontResolver.Family, size, XFontStyleEx.Bold, unicode);
                widths = widths.Select(w => w.Select(x => x * scale).ToArray()).ToList();
            }
            double line = size * 1.6;
            PdfDocument pdf = new PdfDocument();
            pdf.Info.Title = model.Title;
            XGraphics g = null;
            double y = 0;
            Action newPage = () =>
            {
                if (g != null)
                    g.Dispose();
                PdfPage page = pdf.AddPage();
                page.Width = XUnit.FromPoint(pageWidth);
                page.Height = XUnit.FromPoint(pageHeight);
                g = XGraphics.FromPdfPage(page);
                y = margin;
            };
            newPage();
            XFont titleFont = new XFont(SystemFontResolver.Family, 14, XFontStyleEx.Bold, unicode);
            g.DrawString(model.Title, titleFont, XBrushes.Black, new XRect(margin, y, pageWidth - 2 * margin, 20), XStringFormats.TopLeft);
            y += 24;
            foreach (string info in model.Info)
            {
                g.DrawString(info, font, XBrushes.Black, new XRect(margin, y, pageWidth - 2 * margin, line), XStringFormats.CenterLeft);
                y += line;
            }
            for (int t = 0; t < model.Tables.Count; t++)
            foreach (int[] columns in Slices(widths[t], !model.Tables[t].Numeric.FirstOrDefault(), pageWidth - 2 * margin))
            {
                ModelTable table = model.Tables[t];
                double[] w = widths[t];
                y += line / 2;
                if (y + 3 * line > pageHeight - margin)
                    newPage();
                if (model.Tables.Count > 1)
                {
                    g.DrawString(table.Caption ?? string.Empty, bold, XBrushes.Black, new XRect(margin, y, pageWidth - 2 * margin, line), XStringFormats.CenterLeft);
                    y += line;
                }
                PdfRow(g, table, null, columns, w, margin, y, line, font, bold, pad, indent);
                y += line;
                foreach (ModelRow row in table.Rows)
                {
                    if (y + line > pageHeight - margin)
                    {
                        newPage();
                        PdfRow(g, table, null, columns, w, margin, y, line, font, bold, pad, indent);
                        y += line;
                    }
                    PdfRow(g, table, row, columns, w, margin, y, line, font, bold, pad, indent);
                    y += line;
                }
            }
            g.Dispose();
            for (int n = 0; n < pdf.PageCount; n++)
                using (XGraphics footer = XGraphics.FromPdfPage(pdf.Pages[n], XGraphicsPdfPageOptions.Append))
                    footer.DrawString((n + 1) + " / " + pdf.PageCount, font, XBrushes.Gray, new XRect(margin, pageHeight - margin + 8, pageWidth - 2 * margin, line), XStringFormats.CenterRight);
            pdf.Save(file);
        }

        /// <summary>Parts of the columns that fit the width, each starting with the first column when it is a text one.</summary>
        private static List<int[]> Slices(double[] widths, bool keepFirst, double width)
        {
            List<int[]> slices = new List<int[]>();
            List<int> slice = new List<int>();
            for (int c = 0; c < widths.Length; c++)
            {
                if (slice.Count > (keepFirst ? 1 : 0) && slice.Sum(n => widths[n]) + widths[c] > width)
                {
                    slices.Add(slice.ToArray());
                    slice = keepFirst ? new List<int> { 0 } : new List<int>();
                }
                if (c > 0 || slice.Count == 0)
                    slice.Add(c);
            }
            slices.Add(slice.ToArray());
            return slices;
        }

        /// <summary>The given columns of one row of a table; the header row when row is null.</summary>
        private static void PdfRow(XGraphics g, ModelTable table, ModelRow row, int[] columns, double[] widths, double x, double y, double height, XFont font, XFont bold, double pad, double indent)
        {
            double total = columns.Sum(c => widths[c]);
            if (row == null)
                g.DrawRectangle(XBrushes.Gainsboro, x, y, total, height);
            else if (row.Kind == RowKind.Group)
                g.DrawRectangle(XBrushes.WhiteSmoke, x, y, total, height);
            else if (row.Kind == RowKind.Total)
                g.DrawLine(XPens.Black, x, y, x + total, y);
            XFont f = row == null || row.Kind != RowKind.Detail ? bold : font;
            foreach (int c in columns)
            {
                string text = row == null ? table.Headers[c] : c < row.Cells.Length ? ReportModel.Format(row.Cells[c]) : string.Empty;
                double left = pad + (row != null && c == 0 ? row.Level * indent : 0);
                XRect cell = new XRect(x + left, y, Math.Max(1, widths[c] - left - pad), height);
                g.DrawString(text, f, XBrushes.Black, cell, table.Numeric[c] && row != null ? XStringFormats.CenterRight : XStringFormats.CenterLeft);
                x += widths[c];
            }
            g.DrawLine(XPens.LightGray, x - total, y + height, x, y + height);
        }

        /// <summary>Widths of a table's columns: the widest text (bold for headers and sums), indents and padding.</summary>
        public static double[] ColumnWidths(ModelTable table, Func<string, bool, double> measure, double pad, double indent)
        {
            double[] widths = table.Headers.Select(h => measure(h ?? string.Empty, true) + 2 * pad).ToArray();
            foreach (ModelRow row in table.Rows)
                for (int c = 0; c < widths.Length && c < row.Cells.Length; c++)
                    if (row.Cells[c] != null && row.Kind != RowKind.Group)
                        widths[c] = Math.Max(widths[c], measure(ReportModel.Format(row.Cells[c]), row.Kind != RowKind.Detail) + 2 * pad + (c == 0 ? row.Level * indent : 0));
            // A group header runs over the following (empty) cells of its row; the table only gets as wide as it.
            foreach (ModelRow row in table.Rows)
                if (row.Kind == RowKind.Group && widths.Length > 0)
                    widths[0] += Math.Max(0, measure((string)row.Cells[0], true) + 2 * pad + row.Level * indent - widths.Sum());
            return widths;
        }
    }

    /// <summary>
    /// PDFsharp finds no fonts by itself outside Windows: every family is given the system's
    /// DejaVu Sans (else Liberation Sans, else Windows' Arial), regular or bold.
    /// </summary>
    internal class SystemFontResolver : IFontResolver
    {
        public const string Family = "Sans";
        private static readonly object gate = new object();
        private static readonly string[][] candidates =
        {
            new[] { "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", "/usr/share/fonts/truetype/dejavu/DejaVuSans-Bold.ttf" },
            new[] { "/usr/share/fonts/truetype/liberation/LiberationSans-Regular.ttf", "/usr/share/fonts/truetype/liberation/LiberationSans-Bold.ttf" },
            new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "arial.ttf"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "arialbd.ttf") },
        };
        private readonly string[] files;

        private SystemFontResolver(string[] files)
        {
            this.files = files;
        }

        public static void Install()
        {
            lock (gate)
            {
                if (GlobalFontSettings.FontResolver is SystemFontResolver)
                    return;
                string[] files = candidates.FirstOrDefault(f => File.Exists(f[0]) && File.Exists(f[1]));
                if (files == null)
                    throw new FileNotFoundException("No TrueType font for PDF export: install DejaVu Sans (Debian package fonts-dejavu-core).", candidates[0][0]);
                GlobalFontSettings.FontResolver = new SystemFontResolver(files);
            }
        }

        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            return new FontResolverInfo(isBold ? "Sans-Bold" : "Sans-Regular", false, isItalic);
        }

        public byte[] GetFont(string faceName)
        {
            return File.ReadAllBytes(files[faceName == "Sans-Bold" ? 1 : 0]);
        }
    }
}
