// Stand-in for System.Data.OleDb with the Jet 4.0 and ACE 12.0 providers, which are Windows
// components: it reads and writes Excel workbooks (.xls, .xlsx, through NPOI) and delimited text
// files, with only the members and the two statements that the table adapter uses.
namespace System.Data.OleDb
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Data.Common;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;

    using NPOI.SS.UserModel;

    /// <summary>
    /// The real enum has many members, such as VarChar and Integer. This stub has only VarWChar,
    /// with the same value of 202.
    /// </summary>
    public enum OleDbType
    {
        VarWChar = 202
    }

    /// <summary>
    /// A connection to one workbook (Data Source is the file) or to a folder of text files (Data
    /// Source is the folder, each file a table).
    /// </summary>
    public sealed class OleDbConnection : DbConnection
    {
        private ConnectionState state;

        private IWorkbook workbook;

        private bool changed;

        public OleDbConnection(string connectionString)
        {
            this.ConnectionString = connectionString;
        }

        public override string ConnectionString { get; set; }

        public override string Database
        {
            get { return string.Empty; }
        }

        public override string DataSource
        {
            get { return this.Property("Data Source"); }
        }

        public override string ServerVersion
        {
            // Always empty here. The real property gives the provider's version and throws
            // InvalidOperationException while the connection is closed.
            get { return string.Empty; }
        }

        public override ConnectionState State
        {
            get { return this.state; }
        }

        public override void ChangeDatabase(string databaseName)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Opening a connection that is already open runs again here and re-reads the workbook,
        /// whereas the real class throws InvalidOperationException.
        /// </summary>
        public override void Open()
        {
            string properties = this.Property("Extended Properties");
            if (properties.StartsWith("Excel", StringComparison.OrdinalIgnoreCase))
            {
                using (FileStream file = File.OpenRead(this.DataSource))
                {
                    this.workbook = WorkbookFactory.Create(file);
                }
            }
            else if (!properties.StartsWith("text", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("No provider for the connection string '" + this.ConnectionString + "'.");
            }

            this.state = ConnectionState.Open;
        }

        /// <summary>
        /// Saves the rows inserted into a workbook.
        /// </summary>
        public override void Close()
        {
            if (this.changed)
            {
                using (FileStream file = File.Create(this.DataSource))
                {
                    this.workbook.Write(file);
                }

                this.changed = false;
            }

            this.workbook = null;
            this.state = ConnectionState.Closed;
        }

        internal DataTable Read(string table)
        {
            DataTable result = new DataTable(table);
            if (this.workbook != null)
            {
                ISheet sheet = this.Sheet(table);
                DataFormatter formatter = new DataFormatter();
                List<string> header = Header(sheet);
                header.ForEach(name => result.Columns.Add(name));
                for (int r = 1; r <= sheet.LastRowNum; r++)
                {
                    IRow row = sheet.GetRow(r);
                    if (row != null)
                    {
                        AddRow(result, header.Select((name, c) => formatter.FormatCellValue(row.GetCell(c))).ToArray());
                    }
                }

                return result;
            }

            char delimiter;
            bool hasHeader = this.TextFormat(table, out delimiter);
            List<List<string>> lines = File.ReadAllLines(Path.Combine(this.DataSource, table)).Select(line => SplitLine(line, delimiter)).ToList();
            int width = lines.Count == 0 ? 0 : lines[0].Count;
            for (int c = 0; c < width; c++)
            {
                result.Columns.Add(hasHeader ? lines[0][c] : "F" + (c + 1));
            }

            foreach (List<string> fields in lines.Skip(hasHeader ? 1 : 0))
            {
                AddRow(result, fields.Take(width).ToArray());
            }

            return result;
        }

        internal void Insert(string table, string[] columns, object[] values)
        {
            Func<object, string> text = value => value == null || value == DBNull.Value ? string.Empty : value.ToString();
            if (this.workbook != null)
            {
                ISheet sheet = this.Sheet(table);
                List<string> header = Header(sheet);
                IRow row = sheet.CreateRow(sheet.LastRowNum + 1);
                for (int i = 0; i < columns.Length; i++)
                {
                    int c = header.FindIndex(name => string.Equals(name, columns[i], StringComparison.OrdinalIgnoreCase));
                    if (c < 0)
                    {
                        throw new InvalidOperationException("The sheet '" + table + "' has no column '" + columns[i] + "'.");
                    }

                    if (text(values[i]).Length > 0)
                    {
                        row.CreateCell(c).SetCellValue(text(values[i]));
                    }
                }

                this.changed = true;
                return;
            }

            char delimiter;
            string file = Path.Combine(this.DataSource, table);
            List<string> order = columns.ToList();
            if (this.TextFormat(table, out delimiter) && File.Exists(file))
            {
                order = SplitLine(File.ReadLines(file).FirstOrDefault() ?? string.Empty, delimiter);
            }

            IEnumerable<string> fields = order
                .Select(name => Array.FindIndex(columns, c => string.Equals(c, name, StringComparison.OrdinalIgnoreCase)))
                .Select(i => i < 0 ? string.Empty : text(values[i]));
            string quote = "\"";
            File.AppendAllText(file, string.Join(delimiter.ToString(), fields.Select(
                f => f.IndexOf(delimiter) >= 0 || f.Contains(quote) ? quote + f.Replace(quote, quote + quote) + quote : f)) + "\r\n");
        }

        /// <summary>
        /// Throws NotSupportedException here, where the real class starts a transaction through the
        /// provider.
        /// </summary>
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            throw new NotSupportedException();
        }

        protected override DbCommand CreateDbCommand()
        {
            return new OleDbCommand(null, this);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.Close();
            }

            base.Dispose(disposing);
        }

        private static List<string> Header(ISheet sheet)
        {
            IRow header = sheet.GetRow(0);
            return header == null ? new List<string>() : Enumerable.Range(0, header.LastCellNum).Select(c => header.GetCell(c)?.ToString() ?? string.Empty).ToList();
        }

        /// <summary>
        /// Adds a row unless all its fields are empty; an empty field is DBNull.
        /// </summary>
        private static void AddRow(DataTable table, string[] fields)
        {
            if (fields.Any(f => f.Length > 0))
            {
                table.Rows.Add(fields.Select(f => f.Length == 0 ? (object)DBNull.Value : f).ToArray());
            }
        }

        /// <summary>
        /// Splits a line of a text file at the delimiter; a field in double quotes may hold the
        /// delimiter, and two double quotes in it stand for one.
        /// </summary>
        private static List<string> SplitLine(string line, char delimiter)
        {
            List<string> fields = new List<string>();
            System.Text.StringBuilder field = new System.Text.StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                if (line[i] == '"' && quoted && i + 1 < line.Length && line[i + 1] == '"')
                {
                    field.Append(line[++i]);
                }
                else if (line[i] == '"')
                {
                    quoted = !quoted;
                }
                else if (line[i] == delimiter && !quoted)
                {
                    fields.Add(field.ToString());
                    field.Clear();
                }
                else
                {
                    field.Append(line[i]);
                }
            }

            fields.Add(field.ToString());
            return fields;
        }

        private ISheet Sheet(string table)
        {
            ISheet sheet = this.workbook.GetSheet(table.TrimEnd('$'));
            if (sheet == null)
            {
                throw new InvalidOperationException("The workbook '" + this.DataSource + "' has no sheet '" + table + "'.");
            }

            return sheet;
        }

        /// <summary>
        /// Reads the section of a text file from Schema.ini in its folder: whether the first line
        /// holds the column names, and the delimiter. Without a section, a header and commas.
        /// </summary>
        private bool TextFormat(string table, out char delimiter)
        {
            delimiter = ',';
            bool hasHeader = true;
            string schema = Path.Combine(this.DataSource, "Schema.ini");
            bool inSection = false;
            foreach (string line in File.Exists(schema) ? File.ReadAllLines(schema) : new string[0])
            {
                string entry = line.Trim();
                if (entry.StartsWith("["))
                {
                    inSection = string.Equals(entry, "[" + table + "]", StringComparison.OrdinalIgnoreCase);
                }
                else if (inSection && entry.StartsWith("ColNameHeader=", StringComparison.OrdinalIgnoreCase))
                {
                    hasHeader = string.Equals(entry.Substring(14).Trim(), "True", StringComparison.OrdinalIgnoreCase);
                }
                else if (inSection && entry.StartsWith("Format=", StringComparison.OrdinalIgnoreCase))
                {
                    string format = entry.Substring(7).Trim();
                    Match delimited = Regex.Match(format, @"^Delimited\((.)\)$", RegexOptions.IgnoreCase);
                    delimiter = delimited.Success ? delimited.Groups[1].Value[0]
                        : string.Equals(format, "TabDelimited", StringComparison.OrdinalIgnoreCase) ? '\t' : ',';
                }
            }

            return hasHeader;
        }

        /// <summary>
        /// A value of the connection string; where a key stands twice, the last one counts.
        /// </summary>
        private string Property(string key)
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder { ConnectionString = this.ConnectionString };
            object value;
            return builder.TryGetValue(key, out value) ? (string)value : string.Empty;
        }
    }

    /// <summary>
    /// Runs the two statements of the table adapter: SELECT columns FROM [table], and INSERT INTO
    /// [table] (columns) VALUES (?, ...) with positional parameters.
    /// </summary>
    public sealed class OleDbCommand : DbCommand
    {
        private static readonly Regex Select = new Regex(@"^\s*SELECT\s+(.+?)\s+FROM\s+\[(.+)\]\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private static readonly Regex Insert = new Regex(@"^\s*INSERT\s+INTO\s+\[(.+)\]\s*\((.+)\)\s*VALUES\s*\((.+)\)\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private readonly OleDbParameterCollection parameters = new OleDbParameterCollection();

        public OleDbCommand(string commandText, OleDbConnection connection)
        {
            this.CommandText = commandText;
            this.DbConnection = connection;
        }

        public override string CommandText { get; set; }

        /// <summary>
        /// Defaults to 0 here and is never read. The real OleDbCommand defaults to 30 seconds.
        /// </summary>
        public override int CommandTimeout { get; set; }

        /// <summary>
        /// Defaults to 0, which is not a CommandType member, and is ignored. The real default is
        /// Text.
        /// </summary>
        public override CommandType CommandType { get; set; }

        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource { get; set; }

        protected override DbConnection DbConnection { get; set; }

        protected override DbParameterCollection DbParameterCollection
        {
            get { return this.parameters; }
        }

        protected override DbTransaction DbTransaction { get; set; }

        /// <summary>
        /// Does nothing here, where the real method asks the provider to cancel a running command.
        /// </summary>
        public override void Cancel()
        {
        }

        /// <summary>
        /// Does nothing here. The real method prepares the command on the data source and throws if
        /// the connection is closed.
        /// </summary>
        public override void Prepare()
        {
        }

        /// <summary>
        /// Only the INSERT form runs here, and it always reports 1. The real command passes any
        /// statement to the provider and returns the number of rows it affected.
        /// </summary>
        public override int ExecuteNonQuery()
        {
            Match insert = Insert.Match(this.CommandText);
            if (!insert.Success)
            {
                throw new NotSupportedException("Statement not supported: " + this.CommandText);
            }

            ((OleDbConnection)this.DbConnection).Insert(
                insert.Groups[1].Value,
                Columns(insert.Groups[2].Value),
                this.parameters.Cast<OleDbParameter>().Select(p => p.Value).ToArray());
            return 1;
        }

        /// <summary>
        /// Always throws here, where the real method runs the query and returns the first column of
        /// the first row.
        /// </summary>
        public override object ExecuteScalar()
        {
            throw new NotSupportedException("Statement not supported: " + this.CommandText);
        }

        protected override DbParameter CreateDbParameter()
        {
            return new OleDbParameter(null, OleDbType.VarWChar, 0, null);
        }

        /// <summary>
        /// The behavior argument is ignored, so flags such as CloseConnection have no effect. The
        /// connection also need not be open, whereas the real command throws
        /// InvalidOperationException if it is closed.
        /// </summary>
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            Match select = Select.Match(this.CommandText);
            if (!select.Success)
            {
                throw new NotSupportedException("Statement not supported: " + this.CommandText);
            }

            DataTable table = ((OleDbConnection)this.DbConnection).Read(select.Groups[2].Value);
            return new DataTableReader(table.DefaultView.ToTable(false, Columns(select.Groups[1].Value)));
        }

        private static string[] Columns(string list)
        {
            return list.Split(',').Select(c => c.Trim().Trim('[', ']')).ToArray();
        }
    }

    public sealed class OleDbParameter : DbParameter
    {
        public OleDbParameter(string name, OleDbType dataType, int size, string sourceColumn)
        {
            this.ParameterName = name;
            this.OleDbType = dataType;
            this.Size = size;
            this.SourceColumn = sourceColumn;
        }

        public OleDbType OleDbType { get; set; }

        /// <summary>
        /// Not linked to OleDbType here. In the real class, setting one also sets the other, so
        /// VarWChar goes with DbType.String.
        /// </summary>
        public override DbType DbType { get; set; }

        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;

        public override bool IsNullable { get; set; }

        public override string ParameterName { get; set; }

        public override int Size { get; set; }

        public override string SourceColumn { get; set; }

        public override bool SourceColumnNullMapping { get; set; }

        public override object Value { get; set; }

        public override void ResetDbType()
        {
        }
    }

    public sealed class OleDbParameterCollection : DbParameterCollection
    {
        private readonly List<OleDbParameter> items = new List<OleDbParameter>();

        public override int Count
        {
            get { return this.items.Count; }
        }

        public override object SyncRoot
        {
            get { return ((ICollection)this.items).SyncRoot; }
        }

        public override int Add(object value)
        {
            this.items.Add((OleDbParameter)value);
            return this.items.Count - 1;
        }

        public override void AddRange(Array values)
        {
            foreach (object value in values)
            {
                this.Add(value);
            }
        }

        public override void Clear()
        {
            this.items.Clear();
        }

        public override bool Contains(object value)
        {
            return this.items.Contains(value);
        }

        public override bool Contains(string value)
        {
            return this.IndexOf(value) >= 0;
        }

        public override void CopyTo(Array array, int index)
        {
            ((ICollection)this.items).CopyTo(array, index);
        }

        public override IEnumerator GetEnumerator()
        {
            return this.items.GetEnumerator();
        }

        public override int IndexOf(object value)
        {
            return this.items.IndexOf((OleDbParameter)value);
        }

        public override int IndexOf(string parameterName)
        {
            return this.items.FindIndex(p => p.ParameterName == parameterName);
        }

        public override void Insert(int index, object value)
        {
            this.items.Insert(index, (OleDbParameter)value);
        }

        public override void Remove(object value)
        {
            this.items.Remove((OleDbParameter)value);
        }

        public override void RemoveAt(int index)
        {
            this.items.RemoveAt(index);
        }

        public override void RemoveAt(string parameterName)
        {
            this.items.RemoveAt(this.IndexOf(parameterName));
        }

        protected override DbParameter GetParameter(int index)
        {
            return this.items[index];
        }

        protected override DbParameter GetParameter(string parameterName)
        {
            return this.items[this.IndexOf(parameterName)];
        }

        protected override void SetParameter(int index, DbParameter value)
        {
            this.items[index] = (OleDbParameter)value;
        }

        protected override void SetParameter(string parameterName, DbParameter value)
        {
            this.items[this.IndexOf(parameterName)] = (OleDbParameter)value;
        }
    }

    public sealed class OleDbDataAdapter : DbDataAdapter
    {
    }
}
