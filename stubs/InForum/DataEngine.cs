// Stand-in for the InForum framework's computed data space (InForum.DataEngine; the framework cannot
// be had): dimensions (ids, captions, selection states), measure spaces with typed columns, and a
// binary Serialize/Deserialize.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace InForum.DataEngine
{
    /// <summary>
    /// Gives the value of a {name} macro met while a data space is read, or null to keep it.
    /// </summary>
    public delegate string ExtendedMacroValueDelegate(string name);

    public class ColumnBase
    {
        public enum ExternalTypeEnum { String = 0, Numeric = 7, Date = 8 }

        /// <summary>A missing number in doubleData.</summary>
        public const double Missing = -1e+307;

        public string Text;
        public string Formula;
        public ExternalTypeEnum ExternalType;
        /// <summary>The dimension whose ids this column holds, or null.</summary>
        public string Dimension;
        public string[] stringData;
        public double?[] doubleData;
        public MeasureSpace Space;

        /// <summary>The cell as text: numbers invariant, dates (OLE date minus 2) as yyyy-MM-dd.</summary>
        public string GetText(int row)
        {
            if (stringData != null)
                return stringData[row];
            double value = doubleData[row].Value;
            if (value == Missing)
                return string.Empty;
            if (ExternalType == ExternalTypeEnum.Date)
                return DateTime.FromOADate(value + 2).ToString("yyyy-MM-dd");
            return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public class DimensionSpace
    {
        public string Text;
        public string[] IDStr;
        public string[] Caption;
        private byte[] disabled;

        public DimensionSpace(int rows)
        {
            IDStr = new string[rows];
            Caption = new string[rows];
            disabled = new byte[rows];
            if (rows > 0)
            {
                IDStr[0] = string.Empty;
                Caption[0] = "(undefined)";
            }
        }

        public int LoadedRows { get { return IDStr.Length; } }

        /// <summary>0 means the row is chosen.</summary>
        public int GetDisableState(int row)
        {
            return disabled[row];
        }

        public void SetDisableState(int row, int state)
        {
            disabled[row] = (byte)state;
        }

        /// <summary>The row of an id, or 0 (undefined) when there is none.</summary>
        public int IndexOf(string id)
        {
            int row = Array.IndexOf(IDStr, id, 1);
            return row < 0 ? 0 : row;
        }
    }

    public class MeasureSpace
    {
        public string Text;
        public List<ColumnBase> Columns = new List<ColumnBase>();
        public int Rows;

        public int LoadedColumns { get { return Columns.Count; } }
    }

    public class DataSpace
    {
        public List<DimensionSpace> Dimensions = new List<DimensionSpace>();
        public List<MeasureSpace> Measures = new List<MeasureSpace>();
        public ExtendedMacroValueDelegate ExtendedMacroValue { get; set; }

        public int LoadedDimensions { get { return Dimensions.Count; } }
        public int LoadedMeasures { get { return Measures.Count; } }

        /// <summary>The columns of every measure space, in order.</summary>
        public List<ColumnBase> Columns
        {
            get
            {
                List<ColumnBase> list = new List<ColumnBase>();
                foreach (MeasureSpace m in Measures)
                    list.AddRange(m.Columns);
                return list;
            }
        }

        public int LoadedColumns { get { return Columns.Count; } }

        public DimensionSpace GetDimension(string name)
        {
            return Dimensions.Find(d => string.Equals(d.Text, name, StringComparison.OrdinalIgnoreCase));
        }

        public void Serialize(Stream stream)
        {
            BinaryWriter w = new BinaryWriter(stream, Encoding.UTF8);
            w.Write(Dimensions.Count);
            foreach (DimensionSpace d in Dimensions)
            {
                w.Write(d.Text ?? string.Empty);
                w.Write(d.LoadedRows);
                for (int n = 0; n < d.LoadedRows; n++)
                {
                    w.Write(d.IDStr[n] ?? string.Empty);
                    w.Write(d.Caption[n] ?? string.Empty);
                    w.Write((byte)d.GetDisableState(n));
                }
            }
            w.Write(Measures.Count);
            foreach (MeasureSpace m in Measures)
            {
                w.Write(m.Text ?? string.Empty);
                w.Write(m.Rows);
                w.Write(m.Columns.Count);
                foreach (ColumnBase c in m.Columns)
                {
                    w.Write(c.Text ?? string.Empty);
                    w.Write(c.Formula ?? "\0");
                    w.Write(c.Dimension ?? "\0");
                    w.Write((int)c.ExternalType);
                    w.Write(c.stringData != null);
                    for (int n = 0; c.stringData != null && n < c.stringData.Length; n++)
                        w.Write(c.stringData[n] ?? string.Empty);
                    for (int n = 0; c.stringData == null && n < m.Rows; n++)
                        w.Write(c.doubleData[n] ?? ColumnBase.Missing);
                }
            }
            w.Flush();
        }

        /// <summary>
        /// Replaces the content with a serialized data space; {name} macros in column texts take
        /// the values ExtendedMacroValue gives.
        /// </summary>
        public void Deserialize(Stream stream)
        {
            BinaryReader r = new BinaryReader(stream, Encoding.UTF8);
            Dimensions = new List<DimensionSpace>();
            Measures = new List<MeasureSpace>();
            for (int count = r.ReadInt32(); count > 0; count--)
            {
                string text = r.ReadString();
                DimensionSpace d = new DimensionSpace(r.ReadInt32()) { Text = text };
                for (int n = 0; n < d.LoadedRows; n++)
                {
                    d.IDStr[n] = r.ReadString();
                    d.Caption[n] = r.ReadString();
                    d.SetDisableState(n, r.ReadByte());
                }
                Dimensions.Add(d);
            }
            for (int count = r.ReadInt32(); count > 0; count--)
            {
                MeasureSpace m = new MeasureSpace { Text = r.ReadString(), Rows = r.ReadInt32() };
                for (int columns = r.ReadInt32(); columns > 0; columns--)
                {
                    ColumnBase c = new ColumnBase { Space = m, Text = ReplaceMacros(r.ReadString(), ExtendedMacroValue) };
                    c.Formula = r.ReadString();
                    if (c.Formula == "\0")
                        c.Formula = null;
                    c.Dimension = r.ReadString();
                    if (c.Dimension == "\0")
                        c.Dimension = null;
                    c.ExternalType = (ColumnBase.ExternalTypeEnum)r.ReadInt32();
                    if (r.ReadBoolean())
                    {
                        c.stringData = new string[m.Rows];
                        for (int n = 0; n < m.Rows; n++)
                            c.stringData[n] = r.ReadString();
                    }
                    else
                    {
                        c.doubleData = new double?[m.Rows];
                        for (int n = 0; n < m.Rows; n++)
                            c.doubleData[n] = r.ReadDouble();
                    }
                    m.Columns.Add(c);
                }
                Measures.Add(m);
            }
        }

        /// <summary>
        /// Replaces each {name} with the value given for it; a null value keeps the macro.
        /// </summary>
        public static string ReplaceMacros(string text, ExtendedMacroValueDelegate value)
        {
            int start = 0;
            while (text != null && value != null && (start = text.IndexOf('{', start)) >= 0)
            {
                int end = text.IndexOf('}', start);
                if (end < 0)
                    break;
                string macro = value(text.Substring(start + 1, end - start - 1));
                if (macro == null)
                {
                    start = end;
                    continue;
                }
                text = text.Substring(0, start) + macro + text.Substring(end + 1);
                start += macro.Length;
            }
            return text;
        }
    }
}
