// Stand-in for the InForum framework's data-space definitions (.i3edl; the framework cannot be
// had): dimension and measure spaces with their sources and fields, read and written as XML, and
// loaded into a DataEngine.DataSpace.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using InForum.Certificate;
using InForum.DataEngine;

namespace InForum.Document.Template.ExternalDataSpace
{
    public class ExternalSource
    {
        public enum SourceType { ReadTemplate = 1, Database = 2, SQLServer = 2, MicrosoftSQL = 2, ODBC = 3, MsOlap = 4, Text = 5, SAP = 8 }

        private const string CRYPT_PREFIX = "~IF1~";
        private const string CRYPT_KEY = "InForum.ExternalSource";

        public SourceType Type = SourceType.ReadTemplate;
        public string SourceConnection;
        public string SourceDefinition;
        public string Data;
        /// <summary>Null after a successful GetData, else the provider's message.</summary>
        public string SourceError;

        /// <summary>
        /// Reads the source; an empty definition only opens the connection (a connection test).
        /// A connection made by CryptString is decrypted first.
        /// </summary>
        public DataTable GetData(CommandBehavior behavior)
        {
            return GetData(behavior, SourceDefinition);
        }

        internal DataTable GetData(CommandBehavior behavior, string definition)
        {
            SourceError = null;
            try
            {
                string connection = SourceConnection ?? string.Empty;
                if (connection.StartsWith(CRYPT_PREFIX))
                    connection = CryptString(false, connection);
                return InForum.Data.SourceReader.Read((int)Type, connection, definition, Data, behavior);
            }
            catch (Exception e)
            {
                SourceError = e.Message;
                return null;
            }
        }

        /// <summary>
        /// Reversible cipher for connection strings and credentials; decrypting text that it did
        /// not produce throws.
        /// </summary>
        public static string CryptString(bool encrypt, string text)
        {
            if (encrypt)
            {
                byte[] plain = Encoding.UTF8.GetBytes(text ?? string.Empty);
                byte[] data = new byte[plain.Length + 4];
                Buffer.BlockCopy(plain, 0, data, 0, plain.Length);
                Buffer.BlockCopy(BitConverter.GetBytes(Check(plain)), 0, data, plain.Length, 4);
                MemoryStream ms = new MemoryStream();
                using (KeyStream ks = new KeyStream(ms, CryptoStreamMode.Write, CRYPT_KEY))
                    ks.Write(data, 0, data.Length);
                return CRYPT_PREFIX + Convert.ToBase64String(ms.ToArray());
            }
            if (text == null || !text.StartsWith(CRYPT_PREFIX))
                throw new FormatException("The text is not an encrypted string.");
            byte[] cipher = Convert.FromBase64String(text.Substring(CRYPT_PREFIX.Length));
            byte[] decoded = new byte[cipher.Length];
            using (KeyStream ks = new KeyStream(new MemoryStream(cipher), CryptoStreamMode.Read, CRYPT_KEY))
                ks.Read(decoded, 0, decoded.Length);
            if (decoded.Length < 4)
                throw new FormatException("The text is not an encrypted string.");
            byte[] result = new byte[decoded.Length - 4];
            Buffer.BlockCopy(decoded, 0, result, 0, result.Length);
            if (BitConverter.ToInt32(decoded, result.Length) != Check(result))
                throw new FormatException("The text is not an encrypted string.");
            return Encoding.UTF8.GetString(result);
        }

        private static int Check(byte[] data)
        {
            int sum = 17;
            foreach (byte b in data)
                sum = sum * 31 + b;
            return sum;
        }
    }

    public class ExternalField
    {
        public string Name;
        public ColumnBase.ExternalTypeEnum Type;
        public string Formula;
        /// <summary>The dimension space whose ids the field holds, or null.</summary>
        public string Dimension;
    }

    public abstract class ExternalSpace
    {
        public string Name;
        public int Id;
        public int Settings;
        public List<ExternalSource> Sources = new List<ExternalSource>();

        public void Add(ExternalSource source)
        {
            Sources.Add(source);
        }
    }

    public class ExternalDimensionSpace : ExternalSpace
    {
        public string Identity;
        public string Description;
        public string Sort;
    }

    public class ExternalMeasureSpace : ExternalSpace
    {
        public List<ExternalField> Fields = new List<ExternalField>();

        public ExternalField AddNewField()
        {
            ExternalField field = new ExternalField();
            Fields.Add(field);
            return field;
        }
    }

    public class ExternalDataSpace
    {
        public List<ExternalMeasureSpace> Spaces = new List<ExternalMeasureSpace>();
        public List<ExternalDimensionSpace> Dimensions = new List<ExternalDimensionSpace>();

        public ExternalDataSpace()
        {
        }

        /// <summary>Reads the spaces of an .i3edl (or of an .i3egl) stream.</summary>
        public ExternalDataSpace(Stream stream)
        {
            XmlDocument xml = new XmlDocument { XmlResolver = null };
            xml.Load(stream);
            ReadXml(xml.DocumentElement);
        }

        public void Add(ExternalDimensionSpace space)
        {
            if (space.Id == 0)
                space.Id = Spaces.Count + Dimensions.Count + 1;
            Dimensions.Add(space);
        }

        public void Add(ExternalMeasureSpace space)
        {
            if (space.Id == 0)
                space.Id = Spaces.Count + Dimensions.Count + 1;
            Spaces.Add(space);
        }

        protected virtual ExternalSource NewSource() { return new ExternalSource(); }
        protected virtual ExternalMeasureSpace NewMeasureSpace() { return new ExternalMeasureSpace(); }
        protected virtual ExternalDimensionSpace NewDimensionSpace() { return new ExternalDimensionSpace(); }

        /// <summary>The value of a {name} macro in a source definition, or null to keep it.</summary>
        protected virtual string MacroValue(string name) { return null; }

        protected void ReadXml(XmlElement root)
        {
            foreach (XmlElement element in root.SelectNodes("Space"))
            {
                ExternalSpace space;
                if (element.GetAttribute("Kind") == "Dimension")
                {
                    ExternalDimensionSpace d = NewDimensionSpace();
                    d.Identity = Attribute(element, "Identity");
                    d.Description = Attribute(element, "Description");
                    d.Sort = Attribute(element, "Sort");
                    Dimensions.Add(d);
                    space = d;
                }
                else
                {
                    ExternalMeasureSpace m = NewMeasureSpace();
                    foreach (XmlElement f in element.SelectNodes("Field"))
                        m.Fields.Add(new ExternalField { Name = f.GetAttribute("Name"), Type = (ColumnBase.ExternalTypeEnum)Number(f, "Type"), Formula = Attribute(f, "Formula"), Dimension = Attribute(f, "Dimension") });
                    Spaces.Add(m);
                    space = m;
                }
                space.Name = element.GetAttribute("Name");
                space.Id = Number(element, "Id");
                space.Settings = Number(element, "Settings");
                foreach (XmlElement s in element.SelectNodes("Source"))
                {
                    ExternalSource source = NewSource();
                    source.Type = (ExternalSource.SourceType)Number(s, "Type");
                    source.SourceConnection = Attribute(s, "Connection");
                    source.SourceDefinition = Child(s, "Definition");
                    source.Data = Child(s, "Data");
                    space.Add(source);
                }
            }
        }

        protected static string Attribute(XmlElement element, string name)
        {
            return element.HasAttribute(name) ? element.GetAttribute(name) : null;
        }

        protected static int Number(XmlElement element, string name)
        {
            int value;
            int.TryParse(element.GetAttribute(name), out value);
            return value;
        }

        protected static string Child(XmlElement element, string name)
        {
            XmlNode node = element.SelectSingleNode(name);
            return node != null ? node.InnerText : null;
        }

        /// <summary>
        /// Writes the spaces; without sources when withSources is false (a document that carries
        /// its data). Sources come before fields.
        /// </summary>
        protected void WriteSpaces(XmlWriter writer, bool withSources)
        {
            List<ExternalSpace> all = new List<ExternalSpace>(Dimensions);
            all.AddRange(Spaces);
            foreach (ExternalSpace space in all)
            {
                writer.WriteStartElement("Space");
                writer.WriteAttributeString("Kind", space is ExternalDimensionSpace ? "Dimension" : "Measure");
                writer.WriteAttributeString("Name", space.Name ?? string.Empty);
                writer.WriteAttributeString("Id", space.Id.ToString());
                writer.WriteAttributeString("Settings", space.Settings.ToString());
                ExternalDimensionSpace d = space as ExternalDimensionSpace;
                if (d != null)
                {
                    WriteOptional(writer, "Identity", d.Identity);
                    WriteOptional(writer, "Description", d.Description);
                    WriteOptional(writer, "Sort", d.Sort);
                }
                foreach (ExternalSource source in withSources ? space.Sources : new List<ExternalSource>())
                {
                    writer.WriteStartElement("Source");
                    writer.WriteAttributeString("Type", ((int)source.Type).ToString());
                    WriteOptional(writer, "Connection", source.SourceConnection);
                    if (source.SourceDefinition != null)
                        writer.WriteElementString("Definition", source.SourceDefinition);
                    if (source.Data != null)
                        writer.WriteElementString("Data", source.Data);
                    writer.WriteEndElement();
                }
                ExternalMeasureSpace m = space as ExternalMeasureSpace;
                foreach (ExternalField field in m != null ? m.Fields : new List<ExternalField>())
                {
                    writer.WriteStartElement("Field");
                    writer.WriteAttributeString("Name", field.Name ?? string.Empty);
                    writer.WriteAttributeString("Type", ((int)field.Type).ToString());
                    WriteOptional(writer, "Formula", field.Formula);
                    WriteOptional(writer, "Dimension", field.Dimension);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
        }

        protected static void WriteOptional(XmlWriter writer, string name, string value)
        {
            if (value != null)
                writer.WriteAttributeString(name, value);
        }

        /// <summary>The .i3edl text of the spaces.</summary>
        public byte[] GetExternalDataSpace()
        {
            MemoryStream ms = new MemoryStream();
            using (XmlTextWriter writer = new XmlTextWriter(ms, new UTF8Encoding(false)) { Formatting = Formatting.Indented })
            {
                writer.WriteStartElement("DataSpace");
                WriteSpaces(writer, true);
                writer.WriteEndElement();
            }
            return ms.ToArray();
        }

        public virtual DataSpace GetDataSpace()
        {
            return GetDataSpace(false, false);
        }

        /// <summary>
        /// Runs every space's sources and builds the data space. With continueOnError a failing
        /// source leaves its space empty (its SourceError tells why) instead of throwing; with
        /// skipEmpty a space whose sources gave no rows is left out.
        /// </summary>
        public DataSpace GetDataSpace(bool continueOnError, bool skipEmpty)
        {
            DataSpace data = new DataSpace();
            foreach (ExternalDimensionSpace space in Dimensions)
            {
                DataTable table = Load(space, continueOnError);
                if (skipEmpty && table.Rows.Count == 0)
                    continue;
                data.Dimensions.Add(BuildDimension(space, table));
            }
            foreach (ExternalMeasureSpace space in Spaces)
            {
                DataTable table = Load(space, continueOnError);
                MeasureSpace measure = BuildMeasure(space, table);
                if (skipEmpty && measure.Rows == 0)
                    continue;
                data.Measures.Add(measure);
            }
            return data;
        }

        private DataTable Load(ExternalSpace space, bool continueOnError)
        {
            DataTable all = null;
            foreach (ExternalSource source in space.Sources)
            {
                DataTable table = source.GetData(CommandBehavior.Default, ApplyMacros(source.SourceDefinition));
                if (table == null)
                {
                    if (continueOnError)
                        continue;
                    throw new DataException(space.Name + ": " + source.SourceError);
                }
                if (all == null)
                    all = table;
                else
                    all.Merge(table, true, MissingSchemaAction.Add);
            }
            return all ?? new DataTable();
        }

        /// <summary>A value of several lines (a list) stands as its lines separated by ", ".</summary>
        private string ApplyMacros(string text)
        {
            return DataSpace.ReplaceMacros(text, delegate (string name)
            {
                string value = MacroValue(name);
                return value == null ? null : string.Join(", ", value.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None));
            });
        }

        private static DataColumn Find(DataTable table, string name, int fallback)
        {
            if (!string.IsNullOrEmpty(name) && table.Columns.Contains(name))
                return table.Columns[name];
            return fallback < table.Columns.Count ? table.Columns[fallback] : null;
        }

        /// <summary>Row 0 is "(undefined)"; rows follow the Sort column, else the source order.</summary>
        private static DimensionSpace BuildDimension(ExternalDimensionSpace space, DataTable table)
        {
            DataColumn id = Find(table, space.Identity, 0);
            DataColumn caption = Find(table, space.Description, 1) ?? id;
            DataColumn sort = !string.IsNullOrEmpty(space.Sort) && table.Columns.Contains(space.Sort) ? table.Columns[space.Sort] : null;
            List<DataRow> rows = new List<DataRow>();
            HashSet<string> seen = new HashSet<string>();
            foreach (DataRow row in table.Rows)
                if (id != null && seen.Add(IdText(row[id])))
                    rows.Add(row);
            if (sort != null)
                rows = rows.OrderBy(r => r[sort], Comparer<object>.Create(CompareSort)).ToList();
            DimensionSpace d = new DimensionSpace(rows.Count + 1) { Text = space.Name };
            for (int n = 0; n < rows.Count; n++)
            {
                d.IDStr[n + 1] = IdText(rows[n][id]);
                object c = rows[n][caption];
                d.Caption[n + 1] = c is DateTime ? ((DateTime)c).ToString("yyyy-MM-dd") : Convert.ToString(c, CultureInfo.CurrentCulture);
            }
            return d;
        }

        /// <summary>Numbers by value, anything else as text.</summary>
        private static int CompareSort(object a, object b)
        {
            double x, y;
            if (double.TryParse(Convert.ToString(a, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out x) && double.TryParse(Convert.ToString(b, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out y))
                return x.CompareTo(y);
            return string.Compare(Convert.ToString(a), Convert.ToString(b), StringComparison.CurrentCulture);
        }

        /// <summary>Ids of dates are their OLE dates minus 2.</summary>
        internal static string IdText(object value)
        {
            if (value is DateTime)
                return ((int)(((DateTime)value).ToOADate() - 2)).ToString();
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// One column a field: the source column of its name, or its formula (a DataTable
        /// expression over the source columns, with {Year}, {Month} and {Day}). A space whose
        /// sources give no columns has one row for its formulas.
        /// </summary>
        private MeasureSpace BuildMeasure(ExternalMeasureSpace space, DataTable table)
        {
            MeasureSpace m = new MeasureSpace { Text = space.Name };
            if (table.Columns.Count == 0 && table.Rows.Count == 0)
                table.Rows.Add(table.NewRow());
            m.Rows = table.Rows.Count;
            foreach (ExternalField field in space.Fields)
            {
                DataColumn column;
                if (!string.IsNullOrEmpty(field.Formula))
                {
                    DateTime now = DateTime.Now;
                    string formula = ApplyMacros(field.Formula).Replace("{Year}", now.Year.ToString()).Replace("{Month}", now.Month.ToString()).Replace("{Day}", now.Day.ToString());
                    column = table.Columns.Add("\u0001" + field.Name + table.Columns.Count, typeof(string), formula);
                }
                else
                    column = Find(table, field.Name, int.MaxValue);
                ColumnBase c = new ColumnBase { Text = field.Name, Formula = field.Formula, ExternalType = field.Type, Dimension = field.Dimension, Space = m };
                if (field.Type == ColumnBase.ExternalTypeEnum.String || field.Dimension != null)
                    c.stringData = new string[m.Rows];
                else
                    c.doubleData = new double?[m.Rows];
                for (int n = 0; n < m.Rows; n++)
                {
                    object value = column != null ? table.Rows[n][column] : DBNull.Value;
                    if (c.stringData != null)
                        c.stringData[n] = field.Dimension != null ? IdText(value) : value is DateTime ? ((DateTime)value).ToString("yyyy-MM-dd") : Convert.ToString(value, CultureInfo.CurrentCulture);
                    else
                        c.doubleData[n] = ToNumber(value, field.Type);
                }
                m.Columns.Add(c);
            }
            return m;
        }

        private static double ToNumber(object value, ColumnBase.ExternalTypeEnum type)
        {
            if (value is DateTime)
                return ((DateTime)value).ToOADate() - 2;
            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            double number;
            DateTime date;
            if (type == ColumnBase.ExternalTypeEnum.Date && !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number) && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                return date.ToOADate() - 2;
            if (value is IConvertible && !(value is string) && value != DBNull.Value)
                return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? number : ColumnBase.Missing;
        }
    }
}
