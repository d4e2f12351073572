/*
 * Keeps routing records in a DataSet with one table of 21 text columns, named in order by
 * ColumnNames, and moves them to and from a table reached through OleDb. The table builds its
 * columns from ColumnNames and creates RoutingRecordsRow rows, whose properties turn DBNull into
 * null and back. RoutingRecordsTableAdapter builds a new OleDbDataAdapter for each Fill or Update,
 * with a SELECT and an INSERT that list the same columns, against the table name set at the time
 * of the call.
 */
namespace IpPbxImportRR
{
    using System;
    using System.Data;

    /// <summary>
    /// Typed data set of the routing records as an import or export file holds them: one table,
    /// every column a string. An empty cell reads as null.
    /// </summary>
    internal class RoutingRecordsDS : DataSet
    {
        /// <summary>
        /// The columns of the table, in the order of the file.
        /// </summary>
        internal static readonly string[] ColumnNames =
        {
            "RoutingRecordID", "TrunkGroup", "Number", "CBCPrefix", "Priority", "Enabled", "Deny", "NumRetries",
            "SourceNumber", "SourceUser", "SourceGroup", "SourceLocation", "StartTime", "EndTime",
            "Mondays", "Tuesdays", "Wednesdays", "Thursdays", "Fridays", "Saturdays", "Sundays"
        };

        /// <summary>
        /// The only table in the set. The constructor adds it to Tables, and Update in the adapter
        /// looks it up there by its name, RoutingRecords.
        /// </summary>
        private readonly RoutingRecordsDataTable routingRecords = new RoutingRecordsDataTable();

        public RoutingRecordsDS()
        {
            this.DataSetName = "RoutingRecordsDS";
            this.Tables.Add(this.routingRecords);
        }

        public RoutingRecordsDataTable RoutingRecords
        {
            get { return this.routingRecords; }
        }

        internal class RoutingRecordsDataTable : DataTable
        {
            public RoutingRecordsDataTable()
                : base("RoutingRecords")
            {
                // Every column is a string and none has a default, so a new row starts with DBNull
                // in all 21 columns and every getter returns null.
                foreach (string name in ColumnNames)
                {
                    this.Columns.Add(name, typeof(string));
                }
            }

            /// <summary>
            /// Rows.Count also counts rows marked Deleted that have not yet been accepted.
            /// </summary>
            public int Count
            {
                get { return this.Rows.Count; }
            }

            public RoutingRecordsRow NewRoutingRecordsRow()
            {
                // The cast holds because GetRowType and NewRowFromBuilder make the table build
                // RoutingRecordsRow. The row stays detached until AddRoutingRecordsRow.
                return (RoutingRecordsRow)this.NewRow();
            }

            public void AddRoutingRecordsRow(RoutingRecordsRow row)
            {
                // A row added here is in the Added state, which is the only state the adapter's
                // INSERT writes.
                this.Rows.Add(row);
            }

            protected override Type GetRowType()
            {
                return typeof(RoutingRecordsRow);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new RoutingRecordsRow(builder);
            }
        }

        internal class RoutingRecordsRow : DataRow
        {
            internal RoutingRecordsRow(DataRowBuilder builder)
                : base(builder)
            {
            }

            public string RoutingRecordID { get { return this.Get("RoutingRecordID"); } set { this.Set("RoutingRecordID", value); } }

            public string TrunkGroup { get { return this.Get("TrunkGroup"); } set { this.Set("TrunkGroup", value); } }

            public string Number { get { return this.Get("Number"); } set { this.Set("Number", value); } }

            public string CBCPrefix { get { return this.Get("CBCPrefix"); } set { this.Set("CBCPrefix", value); } }

            public string Priority { get { return this.Get("Priority"); } set { this.Set("Priority", value); } }

            public string Enabled { get { return this.Get("Enabled"); } set { this.Set("Enabled", value); } }

            public string Deny { get { return this.Get("Deny"); } set { this.Set("Deny", value); } }

            public string NumRetries { get { return this.Get("NumRetries"); } set { this.Set("NumRetries", value); } }

            public string SourceNumber { get { return this.Get("SourceNumber"); } set { this.Set("SourceNumber", value); } }

            public string SourceUser { get { return this.Get("SourceUser"); } set { this.Set("SourceUser", value); } }

            public string SourceGroup { get { return this.Get("SourceGroup"); } set { this.Set("SourceGroup", value); } }

            public string SourceLocation { get { return this.Get("SourceLocation"); } set { this.Set("SourceLocation", value); } }

            public string StartTime { get { return this.Get("StartTime"); } set { this.Set("StartTime", value); } }

            public string EndTime { get { return this.Get("EndTime"); } set { this.Set("EndTime", value); } }

            public string Mondays { get { return this.Get("Mondays"); } set { this.Set("Mondays", value); } }

            public string Tuesdays { get { return this.Get("Tuesdays"); } set { this.Set("Tuesdays", value); } }

            public string Wednesdays { get { return this.Get("Wednesdays"); } set { this.Set("Wednesdays", value); } }

            public string Thursdays { get { return this.Get("Thursdays"); } set { this.Set("Thursdays", value); } }

            public string Fridays { get { return this.Get("Fridays"); } set { this.Set("Fridays", value); } }

            public string Saturdays { get { return this.Get("Saturdays"); } set { this.Set("Saturdays", value); } }

            public string Sundays { get { return this.Get("Sundays"); } set { this.Set("Sundays", value); } }

            public bool IsNumberNull()
            {
                // Gives the same answer as testing Number for null, because Get maps DBNull to
                // null.
                return this.IsNull("Number");
            }

            public bool IsCBCPrefixNull()
            {
                return this.IsNull("CBCPrefix");
            }

            public bool IsSourceNumberNull()
            {
                return this.IsNull("SourceNumber");
            }

            public bool IsSourceUserNull()
            {
                return this.IsNull("SourceUser");
            }

            public bool IsSourceGroupNull()
            {
                return this.IsNull("SourceGroup");
            }

            public bool IsSourceLocationNull()
            {
                return this.IsNull("SourceLocation");
            }

            private string Get(string column)
            {
                // Casting DBNull to string would throw InvalidCastException, so IsNull is tested
                // first.
                return this.IsNull(column) ? null : (string)this[column];
            }

            private void Set(string column, string value)
            {
                // A null is stored as DBNull.Value, but an empty string stays "", so after
                // row.Number = "" IsNumberNull is still false.
                this[column] = (object)value ?? DBNull.Value;
            }
        }
    }
}

namespace IpPbxImportRR.RoutingRecordsDSTableAdapters
{
    using System.Data;
    using System.Data.OleDb;
    using System.Linq;

    /// <summary>
    /// Reads the routing records of a file into the data set and appends new rows to it.
    /// </summary>
    internal class RoutingRecordsTableAdapter
    {
        /// <summary>
        /// Created on first use and then kept, so Fill and Update on one adapter share the same
        /// connection.
        /// </summary>
        private OleDbConnection connection;

        /// <summary>
        /// Placed between brackets in both statements. With the Excel providers, a name ending in $
        /// stands for a whole worksheet.
        /// </summary>
        private string tableName = "RoutingRecords$";

        public RoutingRecordsTableAdapter()
        {
            this.ClearBeforeFill = true;
        }

        /// <summary>
        /// Gets or sets the connection; without one set, the connection string of the settings is
        /// used.
        /// </summary>
        public OleDbConnection Connection
        {
            get
            {
                if (this.connection == null)
                {
                    this.connection = new OleDbConnection(Properties.Settings.Default.RoutingTableConnectionString);
                }

                return this.connection;
            }

            set
            {
                this.connection = value;
            }
        }

        public bool ClearBeforeFill { get; set; }

        /// <summary>
        /// Makes the commands read and write the table [name] instead of the sheet RoutingRecords.
        /// </summary>
        public void SetTableName(string name)
        {
            // Takes effect at the next Fill or Update, because CreateAdapter reads the field on
            // every call.
            this.tableName = name;
        }

        public int Fill(RoutingRecordsDS.RoutingRecordsDataTable dataTable)
        {
            if (this.ClearBeforeFill)
            {
                // The table has no primary key, so Fill only appends. Without this clear, filling
                // twice from a file of 10 records would leave 20 rows.
                dataTable.Clear();
            }

            // DbDataAdapter.Fill opens the connection if it is closed and restores its state
            // afterwards. It matches columns by name and returns the number of rows added.
            return this.CreateAdapter().Fill(dataTable);
        }

        public int Update(RoutingRecordsDS dataSet)
        {
            // Runs the INSERT for each Added row and returns the count written. Filled rows come
            // back Unchanged, and written rows are accepted, so neither kind is inserted again.
            return this.CreateAdapter().Update(dataSet, dataSet.RoutingRecords.TableName);
        }

        private OleDbDataAdapter CreateAdapter()
        {
            string columns = string.Join(", ", RoutingRecordsDS.ColumnNames);
            // For the 21 names this gives "RoutingRecordID, TrunkGroup, ..., Sundays" and "?, ?,
            // ..., ?" with 21 marks.
            string values = string.Join(", ", RoutingRecordsDS.ColumnNames.Select(c => "?"));

            OleDbDataAdapter adapter = new OleDbDataAdapter();
            adapter.SelectCommand = new OleDbCommand("SELECT " + columns + " FROM [" + this.tableName + "]", this.Connection);

            OleDbCommand insert = new OleDbCommand("INSERT INTO [" + this.tableName + "] (" + columns + ") VALUES (" + values + ")", this.Connection);
            // Nothing is read back into the row after an insert.
            insert.UpdatedRowSource = UpdateRowSource.None;
            foreach (string column in RoutingRecordsDS.ColumnNames)
            {
                // Each parameter takes the row's value from its SourceColumn. The ? marks are
                // positional and both lists come from ColumnNames, so the nth value goes into the
                // nth column.
                insert.Parameters.Add(new OleDbParameter(column, OleDbType.VarWChar, 0, column));
            }

            adapter.InsertCommand = insert;
            return adapter;
        }
    }
}
