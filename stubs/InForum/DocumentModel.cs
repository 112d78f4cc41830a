// Stand-in for the InForum framework's renderer (a host that is not rebuilt): the table model that
// the view and every export share, built from a document and its loaded data: a report as a plain,
// grouped (one or many levels) or matrix table with optional subtotals and grand total, a cube as
// members by summed measures; with the title, the template in use and the parameters.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using InForum.DataEngine;
using InForum.Document.Template.ExternalFormatedDocument;

namespace InForum.Document
{
    internal enum RowKind { Detail, Group, Subtotal, Total }

    internal class ModelRow
    {
        /// <summary>A string, a double or null per column.</summary>
        public object[] Cells;
        public RowKind Kind;
        /// <summary>Indentation of the first cell (grouping depth).</summary>
        public int Level;
    }

    internal class ModelTable
    {
        public string Caption;
        public List<string> Headers = new List<string>();
        public List<bool> Numeric = new List<bool>();
        public List<ModelRow> Rows = new List<ModelRow>();
    }

    internal class ReportModel
    {
        public string Title;
        /// <summary>Template and parameter lines shown under the title.</summary>
        public List<string> Info = new List<string>();
        public List<ModelTable> Tables = new List<ModelTable>();
        public bool IsCube;

        public static string Format(object cell)
        {
            if (cell is double)
                return ((double)cell).ToString("#,##0.##", CultureInfo.CurrentCulture);
            return cell as string ?? string.Empty;
        }

        public static ReportModel Build(ExternalFormatedDocument document, DataSpace data)
        {
            ReportModel model = new ReportModel { Title = string.IsNullOrEmpty(document.Name) ? InForum.Resources.Text.Get("Report") : document.Name };
            model.IsCube = document.DoumentType == (int)ExternalFormatedDocument.DocumentType.Cube;
            if (!string.IsNullOrEmpty(document.RdlTemplatePath))
            {
                string line = InForum.Resources.Text.GetLocal(typeof(ReportModel).Assembly, "Template", Path.GetFileNameWithoutExtension(document.RdlTemplatePath));
                string description = TemplateDescription(document.RdlTemplatePath);
                model.Info.Add(string.IsNullOrEmpty(description) ? line : line + " - " + description);
            }
            foreach (ExternalParameter p in document.Parameters)
                model.Info.Add(p.Name + " = " + p.Value);
            List<MeasureSpace> spaces = data == null ? new List<MeasureSpace>() : data.Measures.Where(m => m.Rows > 0).ToList();
            if (spaces.Count == 0 && data != null && data.Measures.Count > 0)
                spaces.Add(data.Measures[0]);
            foreach (MeasureSpace m in spaces)
            {
                List<Col> columns = m.Columns.Select(c => new Col(c, data)).ToList();
                ModelTable table = model.IsCube ? Cube(columns, m.Rows, document.Summary) : Report(columns, m.Rows, document.VisualForm, document.Summary);
                table.Caption = m.Text;
                model.Tables.Add(table);
            }
            return model;
        }

        /// <summary>The Description element of an RDL report, or null.</summary>
        private static string TemplateDescription(string file)
        {
            try
            {
                XmlDocument rdl = new XmlDocument { XmlResolver = null };
                rdl.Load(file);
                XmlNode node = rdl.DocumentElement.SelectSingleNode("*[local-name()='Description']");
                return node != null ? node.InnerText.Trim() : null;
            }
            catch (Exception e) when (e is IOException || e is XmlException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
            {
                return null;
            }
        }

        /// <summary>A column as the model reads it: captions of dimension ids, sort keys, numbers.</summary>
        internal class Col
        {
            public readonly ColumnBase Column;
            private readonly DimensionSpace dimension;

            public Col(ColumnBase column, DataSpace data)
            {
                Column = column;
                if (column.Dimension != null && column.stringData != null)
                    dimension = data.GetDimension(column.Dimension);
            }

            public string Text { get { return Column.Text ?? string.Empty; } }

            /// <summary>Numeric measures, summed.</summary>
            public bool IsValue { get { return Column.ExternalType == ColumnBase.ExternalTypeEnum.Numeric && Column.doubleData != null; } }

            /// <summary>String and dimension columns, grouped by; a date is neither text nor value.</summary>
            public bool IsText { get { return Column.stringData != null; } }

            public string Cell(int row)
            {
                if (dimension != null)
                    return dimension.Caption[dimension.IndexOf(Column.stringData[row])] ?? string.Empty;
                return Column.GetText(row) ?? string.Empty;
            }

            /// <summary>Dimension order, date or number, else the text.</summary>
            public object Key(int row)
            {
                if (dimension != null)
                    return dimension.IndexOf(Column.stringData[row]);
                if (Column.doubleData != null)
                    return Column.doubleData[row] ?? ColumnBase.Missing;
                return Column.stringData[row] ?? string.Empty;
            }

            public double? Number(int row)
            {
                double? value = Column.doubleData[row];
                return value == ColumnBase.Missing ? null : value;
            }
        }

        internal class KeyComparer : IComparer<object>
        {
            public static readonly KeyComparer Instance = new KeyComparer();

            public int Compare(object a, object b)
            {
                if (a is string && b is string)
                    return string.Compare((string)a, (string)b, StringComparison.CurrentCulture);
                return ((IComparable)a).CompareTo(b);
            }
        }

        private static List<int> Sorted(IEnumerable<int> rows, List<Col> by)
        {
            if (by.Count == 0)
                return rows.ToList();
            IOrderedEnumerable<int> sorted = rows.OrderBy(r => by[0].Key(r), KeyComparer.Instance);
            for (int n = 1; n < by.Count; n++)
            {
                Col c = by[n];
                sorted = sorted.ThenBy(r => c.Key(r), KeyComparer.Instance);
            }
            return sorted.ToList();
        }

        /// <summary>Consecutive runs of rows with the same key of the column.</summary>
        private static List<List<int>> Runs(List<int> rows, Col by)
        {
            List<List<int>> runs = new List<List<int>>();
            foreach (int r in rows)
            {
                if (runs.Count == 0 || KeyComparer.Instance.Compare(by.Key(runs[runs.Count - 1][0]), by.Key(r)) != 0)
                    runs.Add(new List<int>());
                runs[runs.Count - 1].Add(r);
            }
            return runs;
        }

        /// <summary>
        /// A report: grouping columns are the text columns but the last; 0 plain, 1 grouped by the
        /// first, 2 nested by all of them, 4 a matrix. Summary 1 adds a grand total, 2 subtotals too.
        /// </summary>
        private static ModelTable Report(List<Col> columns, int rowCount, int visualForm, int summary)
        {
            List<Col> text = columns.Where(c => c.IsText).ToList();
            List<Col> values = columns.Where(c => c.IsValue).ToList();
            if (visualForm == 4 && text.Count >= 2 && values.Count > 0)
                return Matrix(text[0], text[1], values[0], rowCount, summary);
            List<Col> groups = text.Take(Math.Max(0, text.Count - 1)).ToList();
            if (visualForm == 1)
                groups = groups.Take(1).ToList();
            else if (visualForm != 2)
                groups.Clear();
            List<Col> shown = columns.Where(c => !groups.Contains(c)).ToList();
            ModelTable table = NewTable(shown);
            List<int> rows = Sorted(Enumerable.Range(0, rowCount), groups);
            AddGroups(table, shown, groups, 0, rows, summary);
            if (summary > 0)
                table.Rows.Add(SumRow(shown, rows, RowKind.Total, 0, InForum.Resources.Text.Get("Total")));
            return table;
        }

        private static ModelTable NewTable(List<Col> shown)
        {
            ModelTable table = new ModelTable();
            foreach (Col c in shown)
            {
                table.Headers.Add(c.Text);
                table.Numeric.Add(c.IsValue);
            }
            return table;
        }

        private static void AddGroups(ModelTable table, List<Col> shown, List<Col> groups, int level, List<int> rows, int summary)
        {
            if (level == groups.Count)
            {
                foreach (int r in rows)
                    table.Rows.Add(new ModelRow { Kind = RowKind.Detail, Level = level, Cells = shown.Select(c => c.IsValue ? (object)c.Number(r) : c.Cell(r)).ToArray() });
                return;
            }
            Col by = groups[level];
            foreach (List<int> run in Runs(rows, by))
            {
                object[] header = new object[shown.Count];
                header[0] = by.Text + ": " + by.Cell(run[0]);
                table.Rows.Add(new ModelRow { Kind = RowKind.Group, Level = level, Cells = header });
                AddGroups(table, shown, groups, level + 1, run, summary);
                if (summary == 2)
                    table.Rows.Add(SumRow(shown, run, RowKind.Subtotal, level, InForum.Resources.Text.GetLocal(typeof(ReportModel).Assembly, "TotalOf", by.Cell(run[0]))));
            }
        }

        /// <summary>The numeric columns summed (empty without any number), the label in the first column when it is not a value.</summary>
        private static ModelRow SumRow(List<Col> shown, List<int> rows, RowKind kind, int level, string label)
        {
            object[] cells = new object[shown.Count];
            for (int n = 0; n < shown.Count; n++)
                if (shown[n].IsValue && rows.Any(r => shown[n].Number(r) != null))
                    cells[n] = rows.Sum(r => shown[n].Number(r) ?? 0);
            if (shown.Count > 0 && !shown[0].IsValue)
                cells[0] = label;
            return new ModelRow { Kind = kind, Level = level, Cells = cells };
        }

        /// <summary>A cross tab: values of one column as rows, of another as columns, a measure summed.</summary>
        private static ModelTable Matrix(Col down, Col across, Col value, int rowCount, int summary)
        {
            List<int> all = Enumerable.Range(0, rowCount).ToList();
            List<List<int>> rowRuns = Runs(Sorted(all, new List<Col> { down }), down);
            List<List<int>> columnRuns = Runs(Sorted(all, new List<Col> { across }), across);
            int[] columnOf = new int[rowCount];
            for (int n = 0; n < columnRuns.Count; n++)
                foreach (int r in columnRuns[n])
                    columnOf[r] = n;
            ModelTable table = new ModelTable();
            table.Headers.Add(down.Text);
            table.Numeric.Add(false);
            foreach (List<int> run in columnRuns)
            {
                table.Headers.Add(across.Cell(run[0]));
                table.Numeric.Add(true);
            }
            int width = columnRuns.Count + (summary > 0 ? 1 : 0);
            if (summary > 0)
            {
                table.Headers.Add(InForum.Resources.Text.Get("Total"));
                table.Numeric.Add(true);
            }
            double?[] totals = new double?[width];
            foreach (List<int> run in rowRuns)
            {
                double?[] sums = new double?[width];
                foreach (int r in run)
                {
                    double? v = value.Number(r);
                    if (v == null)
                        continue;
                    sums[columnOf[r]] = (sums[columnOf[r]] ?? 0) + v;
                    if (summary > 0)
                        sums[width - 1] = (sums[width - 1] ?? 0) + v;
                }
                for (int n = 0; n < width; n++)
                    if (sums[n] != null)
                        totals[n] = (totals[n] ?? 0) + sums[n];
                table.Rows.Add(new ModelRow { Kind = RowKind.Detail, Cells = new object[] { down.Cell(run[0]) }.Concat(sums.Select(s => (object)s)).ToArray() });
            }
            if (summary > 0)
                table.Rows.Add(new ModelRow { Kind = RowKind.Total, Cells = new object[] { InForum.Resources.Text.Get("Total") }.Concat(totals.Select(s => (object)s)).ToArray() });
            return table;
        }

        /// <summary>A cube: one row per combination of the members (text, dimension and date columns), the measures summed.</summary>
        private static ModelTable Cube(List<Col> columns, int rowCount, int summary)
        {
            List<Col> text = columns.Where(c => !c.IsValue).ToList();
            List<Col> values = columns.Where(c => c.IsValue).ToList();
            List<Col> shown = text.Concat(values).ToList();
            ModelTable table = NewTable(shown);
            List<int> rows = Sorted(Enumerable.Range(0, rowCount), text);
            List<List<int>> members = new List<List<int>>();
            foreach (int r in rows)
            {
                if (members.Count == 0 || text.Any(c => KeyComparer.Instance.Compare(c.Key(members[members.Count - 1][0]), c.Key(r)) != 0))
                    members.Add(new List<int>());
                members[members.Count - 1].Add(r);
            }
            foreach (List<int> member in members)
            {
                ModelRow row = SumRow(shown, member, RowKind.Detail, 0, null);
                for (int n = 0; n < text.Count; n++)
                    row.Cells[n] = text[n].Cell(member[0]);
                table.Rows.Add(row);
            }
            if (summary > 0 && rowCount > 0)
                table.Rows.Add(SumRow(shown, rows, RowKind.Total, 0, InForum.Resources.Text.Get("Total")));
            return table;
        }
    }
}
