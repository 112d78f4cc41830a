// Stand-in for the InForum framework's source access (InForum.Data; the framework cannot be had):
// reads a source into a DataTable through ADO.NET (SqlClient for SQL Server, Odbc for ODBC), a text
// file, or inline data.
using System;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;

namespace InForum.Data
{
    public static class SourceReader
    {
        /// <summary>
        /// Runs the definition on the source of the given type; an empty definition only opens
        /// the connection and gives an empty table.
        /// </summary>
        public static DataTable Read(int type, string connection, string definition, string data, CommandBehavior behavior)
        {
            switch (type)
            {
                case 1:
                    return ReadInline(connection, definition, data);
                case 2:
                    return ReadDb(new SqlConnection(connection), definition, behavior);
                case 3:
                    return ReadDb(new OdbcConnection(connection), definition, behavior);
                case 5:
                    return ReadText(connection, definition);
                default:
                    throw new NotSupportedException("No data provider for source type " + type + " is installed on this system.");
            }
        }

        private static DataTable ReadDb(DbConnection connection, string definition, CommandBehavior behavior)
        {
            using (connection)
            {
                connection.Open();
                DataTable table = new DataTable();
                if (string.IsNullOrEmpty(definition))
                    return table;
                DbCommand command = connection.CreateCommand();
                command.CommandText = definition;
                using (DbDataReader reader = command.ExecuteReader(behavior))
                    table.Load(reader);
                return table;
            }
        }

        /// <summary>
        /// A text file: the connection is its folder (or empty), the definition its name; the first
        /// line holds the column names; fields are split by tab, ';' or ','.
        /// </summary>
        private static DataTable ReadText(string folder, string file)
        {
            if (string.IsNullOrEmpty(file))
            {
                if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
                    throw new DirectoryNotFoundException("Folder not found: " + folder);
                return new DataTable();
            }
            string path = string.IsNullOrEmpty(folder) ? file : Path.Combine(folder, file);
            return ReadInline(null, null, File.ReadAllText(path));
        }

        /// <summary>
        /// Inline data: one row a line. The connection lists the columns as "name,type" lines
        /// (type as ColumnBase.ExternalTypeEnum); without it the first line holds the names. The
        /// definition's first tab-separated item is the number of lines to skip, its last the
        /// decimal separator. A line with fewer fields repeats its first one.
        /// </summary>
        private static DataTable ReadInline(string columns, string definition, string data)
        {
            DataTable table = new DataTable();
            string[] lines = (data ?? string.Empty).Replace("\r", string.Empty).Split('\n');
            int first = 0;
            string[] settings = (definition ?? string.Empty).Split('\t');
            int.TryParse(settings[0], out first);
            NumberFormatInfo format = new NumberFormatInfo { NumberDecimalSeparator = settings.Length > 1 && settings[settings.Length - 1].Length > 0 ? settings[settings.Length - 1] : "." };
            if (!string.IsNullOrEmpty(columns))
            {
                foreach (string column in columns.Replace("\r", string.Empty).Split('\n'))
                {
                    string[] parts = column.Split(',');
                    int kind = 0;
                    if (parts.Length > 1)
                        int.TryParse(parts[1], out kind);
                    table.Columns.Add(parts[0].Trim(), kind == 7 ? typeof(double) : kind == 8 ? typeof(DateTime) : typeof(string));
                }
            }
            else if (first < lines.Length && lines[first].Length > 0)
            {
                foreach (string name in Split(lines[first++]))
                    table.Columns.Add(name.Trim(), typeof(string));
            }
            for (int n = first; n < lines.Length; n++)
            {
                if (lines[n].Length == 0)
                    continue;
                string[] fields = Split(lines[n]);
                DataRow row = table.NewRow();
                for (int c = 0; c < table.Columns.Count; c++)
                {
                    string field = (c < fields.Length ? fields[c] : fields[0]).Trim();
                    Type kind = table.Columns[c].DataType;
                    if (kind == typeof(string))
                        row[c] = field;
                    else if (field.Length > 0)
                        row[c] = kind == typeof(double) ? (object)double.Parse(field, format) : DateTime.Parse(field, CultureInfo.InvariantCulture);
                }
                table.Rows.Add(row);
            }
            return table;
        }

        private static string[] Split(string line)
        {
            char separator = line.IndexOf('\t') >= 0 ? '\t' : line.IndexOf(';') >= 0 ? ';' : ',';
            return line.Split(separator);
        }
    }
}
