/*
 * Holds one report parameter's definition and value, and converts between the raw Value string, a
 * row selection in a DimensionSpace, and display and database text. Assigning Dimension disables
 * every row, then enables the rows whose IDs appear in Value. AcceptValue reads the enabled rows,
 * or Value alone when there is no dimension, into UIValue and DBValue; with a dimension it also
 * writes them back into Value. ValueDescription, ToString, TrySetValue and SetValue read or change
 * the same disable states, where 0 means enabled and scans start at row 1. SourceDefinition and
 * AddValue turn Source into data-engine definitions.
 */
using System;
using System.Reflection;
using System.Text;
using InForum.DataEngine;
using InForum.Document.Template.ExternalDataSpace;
using InForum.Resources;

namespace ReportingPlusHost
{
    internal class ParameterConfig
    {
        internal const int INPUT_EDIT = -1;
        internal const int INPUT_SINGLE_ITEM = 0;
        internal const int INPUT_MULTI_ITEMS = 1;
        internal const int INPUT_FILE = 2;

        private AppConfig appConfig;
        internal string Name;
        internal string Description;
        internal string Hidden;
        /// <summary>
        /// A ColumnBase.ExternalTypeEnum value stored as int; it picks the date, number and string
        /// handling in the conversions below.
        /// </summary>
        internal int DataType;
        internal int InputMethod;
        internal string Source;
        internal string Folder;
        internal int IsChanged;
        internal int UsedBy;
        internal string DBValue;
        internal string UIValue;
        internal string Value;
        internal string InitialValue;
        private DimensionSpace dimension;

        internal ParameterConfig(AppConfig appConfig)
        {
            this.appConfig = appConfig;
        }

        internal DimensionSpace Dimension
        {
            get
            {
                return dimension;
            }
            set
            {
                // Null is just stored. Otherwise every loaded row, row 0 included, is disabled
                // first, so the selection comes from Value alone and a null Value leaves nothing
                // enabled.
                dimension = value;
                if (value == null)
                {
                    return;
                }
                string[] ids = dimension.IDStr;
                for (int j = 0; j < dimension.LoadedRows; j++)
                {
                    dimension.SetDisableState(j, 1);
                }
                if (Value == null)
                {
                    return;
                }
                int found = 0;
                // Splitting on single quotes as well as commas makes 'A','B' yield the same
                // trimmed pieces as A, B.
                foreach (string substr in Value.Split(new char[] 
                { ',', '\''}))
                {
                    string toSearch = substr.Trim();
                    // Special transformation for date values
                    int dtInt;
                    DateTime dtObj;
                    // Dates are matched as numbers only when the first real ID parses as an
                    // integer: the date's OLE Automation value minus 2 becomes the text sought, so
                    // 45000 searches for "44998", and AcceptValue adds the 2 back.
                    if (DataType == (int)ColumnBase.ExternalTypeEnum.Date && dimension.LoadedRows > 1 && int.TryParse(ids[1], out dtInt) && DateTime.TryParse(toSearch, out dtObj))
                    {
                        toSearch = (dtObj.ToOADate() - 2).ToString();
                    }
                    // Only the first equal ID per piece is enabled; pieces with no equal ID are
                    // ignored.
                    for (int j = 1; j < dimension.LoadedRows; j++)
                    {
                        if (toSearch == ids[j])
                        {
                            dimension.SetDisableState(j, 0);
                            found++;
                            break;
                        }
                    }
                }
                // With no match, row 1 is enabled, so a dimension with rows never ends up with
                // nothing selected.
                if (found == 0 && dimension.LoadedRows > 1)
                {
                    dimension.SetDisableState(1, 0);
                }
            }
        }

        /// <summary>
        /// Adds a new measure space named Global, read from the template, that holds one field with
        /// this parameter's name and type; Substring(1) drops the first character of Source and
        /// throws when Source is empty.
        /// </summary>
        internal void AddValue(ExternalDataSpace paramData)
        {
            ExternalMeasureSpace cellGlobal = new ExternalMeasureSpace();
            cellGlobal.Name = "Global";
            cellGlobal.Settings = 2048;
            ExternalSource cellSource = new ExternalSource();
            cellSource.Type = ExternalSource.SourceType.ReadTemplate;
            cellGlobal.Add(cellSource);
            paramData.Add(cellGlobal);
            // Add the measure.
            ExternalField cellField = cellGlobal.AddNewField();
            cellField.Name = Name;
            cellField.Type = (ColumnBase.ExternalTypeEnum)DataType;
            cellField.Formula = this.Source.Substring(1);
        }

        /// <summary>
        /// Builds a new definition on each read. Source counts as a query when SELECT, in any case,
        /// begins within its first five characters; anything else becomes inline data read through
        /// the template.
        /// </summary>
        internal ExternalDimensionSpace SourceDefinition
        {
            get
            {
                // Create a temporary definition for a given query
                ExternalDimensionSpace externalDimension = new ExternalDimensionSpace();
                externalDimension.Name = this.Name;
                externalDimension.Identity = "Id";
                externalDimension.Description = "Name";
                externalDimension.Sort = "Sort";
                ExternalSource externalInfo = new ExternalSource();
                int queryStart = this.Source.IndexOf("SELECT", StringComparison.OrdinalIgnoreCase);
                if (queryStart >= 0 && queryStart < 5)
                {
                    // The connection type is cast directly, so its numbers must match those of
                    // SourceType.
                    externalInfo.Type = (ExternalSource.SourceType)appConfig.Connection.ConnectionType;
                    externalInfo.SourceConnection = appConfig.Connection.CreateConnectionString();
                    externalInfo.SourceDefinition = this.Source;
                    //MsOlap
                    if (externalInfo.Type == ExternalSource.SourceType.MsOlap)
                    {
                        string[] setup = Source.Split(new char[] {'\r', '\n'}, StringSplitOptions.RemoveEmptyEntries);
                        // For MsOlap only non-empty lines are used: line three names the Id column
                        // and line four the Name column, falling back to line three when line four
                        // is absent or starts with '~'. Lines SELECT, x, Key, Caption give Key and
                        // Caption. With fewer than three lines the whole Source and the default
                        // columns stay.
                        if (setup.Length >= 3)
                        {
                            externalDimension.Identity = setup[2]; //the Id column
                            int descIdx = 3;
                            if (descIdx >= setup.Length)
                            {
                                descIdx = 2;
                            }
                            if (setup[descIdx][0] == '~')
                            {
                                descIdx = 2;
                            }
                            externalDimension.Description = setup[descIdx]; //the Name column
                            externalInfo.SourceDefinition = this.Source.Substring(queryStart + 8); // 8 means after the SELECT + "\r\n"
                        }
                    }
                }
                else
                {
                    externalInfo.Type = ExternalSource.SourceType.ReadTemplate;
                    externalInfo.SourceConnection = "Id,0\nName,0";
                    int linePos = Source.IndexOf('\n');
                    // A Sort column is declared only when the first line has at least three
                    // semicolon-separated fields, as in 1;North;5. A Source without a line break,
                    // or one that starts with a line break, gets only Id and Name.
                    if (linePos > 0 && Source.Substring(0, linePos).Split(';').Length > 2)
                    {
                        externalInfo.SourceConnection += "\nSort,0";
                    }
                    externalInfo.SourceDefinition = "0\t1\t0\t2\t\t.";
                    externalInfo.Data = this.Source;
                }
                externalDimension.Add(externalInfo);
                return externalDimension;
            }
        }

        internal void SetConfig(AppConfig config)
        {
            appConfig = config;
        }

        /// <summary>
        /// Returns true and changes nothing when appConfig is null. Each outer pass yields at most
        /// one item. With a dimension, the inner loop moves i to the next enabled row, starting at
        /// 1, and setting int.MaxValue ends the scan. Without one, a single pass converts Value by
        /// DataType. Returns whether any item was added.
        /// </summary>
        internal bool AcceptValue()
        {
            if (appConfig == null)
            {
                return true;
            }
            StringBuilder sbDB = new StringBuilder();
            StringBuilder sbUI = new StringBuilder();
            bool hasItems = false;
            for (int i = 0; i < int.MaxValue;)
            {
                string txt = null;
                if (dimension != null)
                {
                    for (i++; i < dimension.LoadedRows; i++)
                    {
                        if (dimension.GetDisableState(i) == 0)
                        {
                            break;
                        }
                    }
                    if (i < dimension.LoadedRows)
                    {
                        txt = dimension.IDStr[i];
                        int iDT;
                        if (DataType == (int)ColumnBase.ExternalTypeEnum.Date && int.TryParse(txt, out iDT))
                        {
                            // Integer IDs of a date dimension become yyyy-MM-dd text by undoing
                            // the Dimension setter's minus 2.
                            txt = DateTime.FromOADate(iDT + 2.0).ToString("yyyy-MM-dd");
                        }
                    }
                    else
                    {
                        i = int.MaxValue;
                    }
                }
                else
                {
                    switch (DataType)
                    {
                        case (int)ColumnBase.ExternalTypeEnum.Numeric:
                            double dbl;
                            // A non-numeric Value leaves txt null, so nothing is added and false
                            // is returned.
                            if (double.TryParse(Value, out dbl))
                            {
                                txt = dbl.ToString(appConfig.DECIMAL_SEPARATOR);
                            }
                            break;
                        case (int)ColumnBase.ExternalTypeEnum.Date:
                            // A date starting with '=' passes unchanged; other dates are
                            // normalized to yyyy-MM-dd, and unparsable ones give null.
                            if (!string.IsNullOrEmpty(Value) && Value[0] == '=')
                            {
                                txt = Value;
                            }
                            else
                            {
                                DateTime dt;
                                if (DateTime.TryParse(Value, out dt))
                                {
                                    txt = dt.ToString("yyyy-MM-dd");
                                }
                            }
                            break;
                        default:
                            txt = Value;
                            break;
                    }
                    i = int.MaxValue;
                }
                // && binds before ||, so without a dimension any non-null text counts, even an
                // empty one, while dimension items need a non-empty ID.
                if (dimension == null && txt != null || !string.IsNullOrEmpty(txt))
                {
                    hasItems = true;
                    if (sbUI.Length > 0)
                    {
                        sbUI.Append(", ");
                    }
                    sbUI.Append(txt);
                    // UIValue already holds the bare text, and with MacroApply "1" only the
                    // database text is wrapped by type. With a string prefix and suffix of ' the
                    // items A and B give DBValue 'A', 'B' beside UIValue A, B.
                    if (appConfig.MacroApply == "1")
                    {
                        switch (this.DataType)
                        {
                            case (int)ColumnBase.ExternalTypeEnum.String:
                                txt = appConfig.Connection.StringPrefix + txt + appConfig.Connection.StringSufix;
                                break;
                            case (int)ColumnBase.ExternalTypeEnum.Numeric:
                                txt = appConfig.Connection.NumberPrefix + txt + appConfig.Connection.NumberSufix;
                                break;
                            case (int)ColumnBase.ExternalTypeEnum.Date:
                                txt = appConfig.Connection.DatePrefix + txt + appConfig.Connection.DateSufix;
                                break;
                        }
                    }
                    if (sbDB.Length > 0)
                    {
                        sbDB.Append(", ");
                    }
                    sbDB.Append(txt);
                }
            }
            UIValue = sbUI.ToString();
            DBValue = sbDB.ToString();
            // Writing the joined items into Value keeps the comma-separated form the Dimension
            // setter parses, so reassigning the dimension restores this selection.
            if (dimension != null & hasItems)
            {
                Value = UIValue;
            }
            return hasItems;
        }

        /// <summary>
        /// Joins the captions of enabled rows, or Value when there is no dimension, and prefixes
        /// Description. The result is empty when appConfig is null or nothing is chosen, even if
        /// Description is set.
        /// </summary>
        internal string ValueDescription
        {
            get
            {
                if (appConfig == null)
                {
                    return string.Empty;
                }
                StringBuilder sb = new StringBuilder();
                int items = 0;
                for (int i = 0; i < int.MaxValue;)
                {
                    string txt = null;
                    if (dimension != null)
                    {
                        for (i++; i < dimension.LoadedRows; i++)
                        {
                            if (dimension.GetDisableState(i) == 0)
                            {
                                break;
                            }
                        }
                        if (i < dimension.LoadedRows)
                        {
                            txt = dimension.Caption[i];
                        }
                        else
                        {
                            i = int.MaxValue;
                        }
                    }
                    else
                    {
                        txt = Value;
                        i = int.MaxValue;
                    }
                    if (!string.IsNullOrEmpty(txt))
                    {
                        if (items++ > 0)
                        {
                            sb.Append(", ");
                        }
                        sb.Append(txt);
                    }
                }
                if (items == 0)
                {
                    return string.Empty;
                }
                // More than ten items can only come from a dimension, since without one at most
                // one item is collected. Choosing every row after row 0 gives the localized
                // SelectParamAll text. Otherwise a list over 256 characters is cut there and
                // followed by the localized count of chosen and total rows.
                if (items > 10)
                {
                    if (items == dimension.LoadedRows - 1)
                    {
                        sb.Clear();
                        sb.Append(Text.GetLocal(Assembly.GetExecutingAssembly(), "SelectParamAll"));
                    }
                    else if (sb.Length > 256)
                    {
                        sb.Length = 256;
                        sb.Append(Text.GetLocal(Assembly.GetExecutingAssembly(), "SelectParameter", items, dimension.LoadedRows - 1));
                    }
                }
                string descr = this.Description;
                // ": " is added unless Description already ends with ':', so Region gives "Region:
                // A, B" but Region: gives "Region:A, B".
                if (!string.IsNullOrEmpty(descr))
                {
                    char c = descr[descr.Length - 1];
                    if (c != ':')
                    {
                        descr += ": ";
                    }
                }
                return descr + sb.ToString();
            }
        }

        /// <summary>
        /// Needs a dimension. Returns the caption, from row 1 on, in which toSearch occurs
        /// earliest, ignoring case; ties keep the lower row, so "an" over Banana and Andes gives
        /// Andes. Returns null when no caption contains it, and leaves disable states unchanged.
        /// </summary>
        internal string TrySetValue(string toSearch)
        {
            int winnerIndex = int.MaxValue;
            string winner = null;
            string[] caption = dimension.Caption;
            for (int i = 1; i < dimension.LoadedRows; i++)
            {
                int idx = caption[i].IndexOf(toSearch, StringComparison.CurrentCultureIgnoreCase);
                if (idx >= 0 && idx < winnerIndex)
                {
                    winner = caption[i];
                    winnerIndex = idx;
                }
            }
            return winner;
        }

        /// <summary>
        /// Enables exactly the rows from row 1 whose caption contains toSearch, ignoring case, and
        /// disables the rest; an empty toSearch enables them all.
        /// </summary>
        internal void SetValue(string toSearch)
        {
            string[] caption = dimension.Caption;
            for (int i = 1; i < dimension.LoadedRows; i++)
            {
                dimension.SetDisableState(i, caption[i].IndexOf(toSearch, StringComparison.CurrentCultureIgnoreCase) < 0 ? 1 : 0);
            }
        }

        /// <summary>
        /// With a dimension, one enabled row gives its caption, and zero or several give their
        /// count formatted into SelectionTextLocalization; without one, Value is returned.
        /// </summary>
        public override string ToString()
        {
            if (dimension != null)
            {
                string txt = string.Empty;
                int elements = 0;
                for (int i = 1; i < dimension.LoadedRows; i++)
                {
                    if (dimension.GetDisableState(i) == 0)
                    {
                        txt = dimension.Caption[i];
                        elements++;
                    }
                }
                if (elements != 1)
                {
                    return string.Format(appConfig.SelectionTextLocalization, elements);
                }
                return txt;
            }
            return this.Value;
        }

        internal string GetDateSetting
        {
            get
            {
                return appConfig != null ? appConfig.DatePresentationSettings : null;
            }
        }

        /// <summary>
        /// Folder, IsChanged and UsedBy keep their defaults in the copy. The dimension is assigned
        /// to the field directly, so the setter's reset of disable states does not run.
        /// </summary>
        internal ParameterConfig Clone()
        {
            ParameterConfig c = new ParameterConfig(appConfig);
            c.Name = this.Name;
            c.Description = this.Description;
            c.Hidden = this.Hidden;
            c.DataType = this.DataType;
            c.InputMethod = this.InputMethod;
            c.Source = this.Source;
            c.DBValue = this.DBValue;
            c.UIValue = this.UIValue;
            c.Value = this.Value;
            c.InitialValue = this.InitialValue;
            c.dimension = this.dimension;
            return c;
        }
    }
}
