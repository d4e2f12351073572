/*
 * Moves routing records between a CDS server and a .xls, .xlsx or .csv file, both ways, using OLE
 * DB for the file side and CDSTools for the server side. Run lets Parser fill the switch
 * properties, checks that exactly one of import or export was chosen and that a file was given,
 * then calls DoImport or DoExport. Import reads the file into RoutingRecordsDS and turns each row
 * into a RoutedNumberEntry, resolving names to IDs through CDSTools lookups. It can first delete
 * earlier imports, then adds the entries in chunks and retries once on a concurrency conflict.
 * Export copies a template to the target path and writes one row for each routing table entry
 * through the same table adapter. The cdsTools field is the shared connection: DoImport or
 * DoExport creates it, and Dispose releases it.
 */
namespace IpPbxImportRR
{
  using System.Reflection;

  using RJH.CommandLineHelper;

  using SWConfigDataClientLib;
  using SWConfigDataClientLib.Proxies;
  using SWConfigDataClientLib.Proxies.Admin;
  using SWConfigDataClientLib.Proxies.PortBundle;
  using SWConfigDataClientLib.Proxies.EnumLoc;
  using SWConfigDataClientLib.Proxies.EnumUsr;

  using SWConfigDataSharedLib;
  using SWConfigDataSharedLib.Base;

  using SWConfigDataSharedLib.Exceptions;
  using System;

  using System.Text;
  using System.Data.OleDb;
  using System.Globalization;
  using System.IO;
  using System.Diagnostics;

  /// <summary>
  /// Parser gets this instance in Run, and after Parse the CmdLine properties hold the values that
  /// the rest of the class reads.
  /// </summary>
  internal class ImportRR : IDisposable
  {
    /// <summary>
    /// Resolves a name to a server ID. ConvertToCDSID treats a result of 0 as not found.
    /// </summary>
    private delegate int LookupMethod(string name);

    /// <summary>
    /// One static source carries every warning, error and progress message of the tool.
    /// </summary>
    private static TraceSource ts = new TraceSource("IpPbxImportRR");

    private string cmdLineServerName;

    private string cmdLineUsername;

    private string cmdLinePassword;

    private string cmdLineFileToProcess;
    
    /// <summary>
    /// A value of 0 or less makes DoImport fall back to chunks of 1000.
    /// </summary>
    private int cmdLineChunkSize;

    private bool cmdLineShowHelp;

    /// <summary>
    /// Stays null until DoImport or DoExport creates it. Dispose(bool) releases it and sets it back
    /// to null.
    /// </summary>
    private CDSTools cdsTools;

    private bool cmdLineImport;

    private bool cmdLineExport;

    private bool cmdLineReplace;

    /// <summary>
    /// Set by the first Dispose call, so later calls do nothing.
    /// </summary>
    private bool disposed;

    public ImportRR()
    {
    }

    [CommandLineSwitch("import", "import routing records from file to VelvodexServer")]
    [CommandLineAlias("i")]
    [System.Runtime.InteropServices.ComVisible(false)]
    public bool CmdLineImport
    {
      get
      {
        return this.cmdLineImport;
      }

      set
      {
        this.cmdLineImport = value;
      }
    }

    [System.Runtime.InteropServices.ComVisible(false)]
    [CommandLineSwitch("export", "export routing records from VelvodexServer to file")]
    [CommandLineAlias("e")]
    public bool CmdLineExport
    {
      get
      {
        return this.cmdLineExport;
      }

      set
      {
        this.cmdLineExport = value;
      }
    }

    [CommandLineAlias("s")]
    [System.Runtime.InteropServices.ComVisible(false)]
    [CommandLineSwitch("server", "IpPbxServer to use (localhost is used when not specified)")]
    public string CmdLineServerName
    {
      get
      {
        return this.cmdLineServerName;
      }

      set
      {
        this.cmdLineServerName = value;
      }
    }

    [System.Runtime.InteropServices.ComVisible(false)]
    [CommandLineAlias("f")]
    [CommandLineSwitch("file", "<filename>", "process <filename>. Can be .xls, .xlsx or .csv")]
    public string CmdLineFileToProcess
    {
      get
      {
        return this.cmdLineFileToProcess;
      }

      // A name without an extension gets ".xlsx" added, so "rules" becomes "rules.xlsx". The
      // extension check ignores case, and a name that passes keeps its original spelling. Any
      // other extension, such as ".txt", throws while the command line is being parsed.
      set
      {
        string ext = Path.GetExtension(value);

        if (string.IsNullOrEmpty(ext))
        {
          // no extension given, add .xlsx extension
          this.cmdLineFileToProcess = value + ".xlsx";
        }
        else if (string.Compare(ext, ".xls", StringComparison.OrdinalIgnoreCase) == 0
                   || string.Compare(ext, ".xlsx", StringComparison.OrdinalIgnoreCase) == 0
                   || string.Compare(ext, ".csv", StringComparison.OrdinalIgnoreCase) == 0)
        {
            this.cmdLineFileToProcess = value;
        }
        else
        {
            throw new ArgumentException("Expected a .xls, .xlsx or .csv file");
        }
      }
    }

    [System.Runtime.InteropServices.ComVisible(false)]
    [CommandLineAlias("u")]
    [CommandLineSwitch("username", "<username>", "user name to login to VelvodexServer. Uses current windows account if not specified")]
    public string CmdLineUsername
    {
      get
      {
        return this.cmdLineUsername;
      }

      set
      {
        this.cmdLineUsername = value;
      }
    }

    [CommandLineAlias("p")]
    [System.Runtime.InteropServices.ComVisible(false)]
    [CommandLineSwitch("password", "<password>", "password for login to VelvodexServer. Required when username is specified")]
    public string CmdLinePassword
    {
      get
      {
        return this.cmdLinePassword;
      }

      set
      {
        this.cmdLinePassword = value;
      }
    }

    [CommandLineSwitch("?", "Show help")]
    [System.Runtime.InteropServices.ComVisible(false)]
    public bool CmdLineShowHelp
    {
      get
      {
        return this.cmdLineShowHelp;
      }

      set
      {
        this.cmdLineShowHelp = value;
      }
    }

    [CommandLineSwitch("replace", "Replace existing records with Description 'ImportRR*'. Adds them when not specified.")]
    [CommandLineAlias("r")]
    [System.Runtime.InteropServices.ComVisible(false)]
    public bool CmdLineReplace
    {
      get
      {
        return this.cmdLineReplace;
      }

      set
      {
        this.cmdLineReplace = value;
      }
    }

    [CommandLineSwitch("chunksize", "Update database in chunks of this number of items")]
    [CommandLineAlias("c")]
    [System.Runtime.InteropServices.ComVisible(false)]
    public int CmdLineChunkSize
    {
      get
      {
        return this.cmdLineChunkSize;
      }

      set
      {
        this.cmdLineChunkSize = value;
      }
    }

    /// <summary>
    /// Releases cdsTools through Dispose(bool) and tells the GC that no finalizer run is needed.
    /// </summary>
    public void Dispose()
    {
      this.Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Builds an unopened connection whose provider depends on the extension. For .xls and .xlsx,
    /// HDR=Yes makes the first sheet row the column names. For .csv, the data source is the folder
    /// and the file itself is the table. Any other extension leaves the connection string empty,
    /// but the file property setter only admits these three.
    /// </summary>
    internal static OleDbConnection GetConnection(string filename)
    {
      StringBuilder sb = new StringBuilder();

      if (string.Compare(Path.GetExtension(filename), ".xls", StringComparison.OrdinalIgnoreCase) == 0)
      {
          sb.Append("Provider=Microsoft.Jet.OLEDB.4.0");
          sb.Append(";Data Source=" + filename);
          sb.Append(";Extended Properties=");
          // Character 34 is the double quote. It wraps the Extended Properties value because that
          // value contains semicolons of its own.
          sb.Append(Convert.ToChar(34));
          sb.Append("Excel 8.0;HDR=Yes;IMEX=2");
          sb.Append(Convert.ToChar(34));
      }
      else if (string.Compare(Path.GetExtension(filename), ".xlsx", StringComparison.OrdinalIgnoreCase) == 0)
      {
          sb.Append("Provider=Microsoft.ACE.OLEDB.12.0");
          sb.Append(";Data Source=" + filename);
          sb.Append(";Extended Properties=");
          sb.Append(Convert.ToChar(34));
          sb.Append("Excel 12.0;HDR=Yes");
          sb.Append(Convert.ToChar(34));
      }

      if (string.Compare(Path.GetExtension(filename), ".csv", StringComparison.OrdinalIgnoreCase) == 0)
      {
          // The text driver takes a directory as its data source. It reads column layouts from
          // Schema.ini in that directory, so that file must already exist there, or StreamReader
          // throws and no connection is returned.
          string path = Path.GetDirectoryName(Path.GetFullPath(filename));
          sb.Append("Provider=Microsoft.Jet.OLEDB.4.0");
          sb.Append(";Data Source=" + path);
          sb.Append(";Extended Properties=");
          sb.Append(Convert.ToChar(34));
          sb.Append("text;FMT=Delimited");
          sb.Append(Convert.ToChar(34));

          string schemafilename = Path.Combine(path, "Schema.ini");
          string content = string.Empty;
          using (StreamReader schemaFile = new StreamReader(schemafilename))
          {
              content = schemaFile.ReadToEnd();
          }

          // Replaces the text between the first '[' and the last ']' with the bare file name, the
          // table name the driver looks for, so it applies the column definitions to this file.
          content = System.Text.RegularExpressions.Regex.Replace(
              content,
              @"(\[).+(\])", 
              "${1}" + Path.GetFileName(filename).Replace("$", "$$") + "${2}");
          // Also renames any other mention of the template file name in the schema text to the
          // target file name.
          content = content.Replace(
              "RoutingTableTemplate.csv",
              Path.GetFileName(filename));

          // Passing false overwrites Schema.ini instead of appending to it.
          using (StreamWriter schemaFile = new StreamWriter(schemafilename, false, Encoding.ASCII))
          {
              schemaFile.Write(content);
          }
      }

      // The caller opens this connection and disposes it.
      return new OleDbConnection(sb.ToString());
    }

    /// <summary>
    /// Returns 1 for help or bad switches, 2 when the server connection fails, and 0 on success.
    /// Errors thrown while reading or writing the file are not caught here.
    /// </summary>
    internal int Run()
    {
        // Environment.CommandLine is the whole raw command line, program name included.
        Parser p = new Parser(Environment.CommandLine, this);
        p.Parse();

        if (this.CmdLineShowHelp == true)
        {
            Assembly ea = Assembly.GetExecutingAssembly();
            // Help ends the run with the same code 1 as an argument error.
            p.ShowHelp(ea.GetModules()[0].Name + "\n\nImport routing records into VelvodexWare database");
            return 1;
        }

        if (this.CmdLineImport == true && this.CmdLineExport == true)
        {
            ImportRR.ts.TraceEvent(TraceEventType.Error, 1, "Only /import or /export are allowed, not both.");
            return 1;
        }

        if (this.CmdLineImport == false && this.CmdLineExport == false)
        {
            ImportRR.ts.TraceEvent(TraceEventType.Error, 1, "Either /import or /export have to be specified.");
            return 1;
        }

        // This runs after the mode checks, so exactly one mode is set and the message can name it.
        if (string.IsNullOrEmpty(this.CmdLineFileToProcess) == true)
        {
            ImportRR.ts.TraceEvent(TraceEventType.Error, 1, "No file given to {0}.", this.CmdLineExport ? "export" : "import");
            return 1;
        }

        // Export creates or overwrites the file, so only import needs it to exist already.
        if (this.CmdLineExport == true)
        {
            return this.DoExport();
        }
        else if (this.CmdLineImport == true)
        {
            if (File.Exists(this.CmdLineFileToProcess) == false)
            {
                ImportRR.ts.TraceEvent(TraceEventType.Error, 1, "File not found: {0}.", this.CmdLineFileToProcess);
                return 1;
            }

            return this.DoImport();
        }

        return 2;
    }

    /// <summary>
    /// Writes the start and end as "HH:mm" text and marks the enabled weekdays. Minutes are capped
    /// at 1439. When the end is not after the start, the whole day 00:00 to 23:59 is written. For
    /// example, start 480 and end 1020 give "08:00" and "17:00". Start 1440 and end 1440 both
    /// become 1439, so the whole day is written.
    /// </summary>
    private static void SetTimeRestrictions(RoutingRecordsDS.RoutingRecordsRow rrdsRow, RoutingTableAdminView1Entry rr)
    {
      short start = rr.StartMinOfDay >= 1440 ? (short)1439 : rr.StartMinOfDay;
      short end = rr.EndMinOfDay >= 1440 ? (short)1439 : rr.EndMinOfDay;
      if (end <= start)
      {
          start = 0;
          end = 1439;
      }

      // The date serves only to format the time and never reaches the output.
      rrdsRow.StartTime = new DateTime(2008, 1, 1, start / 60, start % 60, 0).ToString("HH:mm", CultureInfo.InvariantCulture);
      rrdsRow.EndTime = new DateTime(2008, 1, 1, end / 60, end % 60, 0).ToString("HH:mm", CultureInfo.InvariantCulture);

      // Bits 2 through 128 map to Sunday through Saturday in that order, and bit 1 is not checked.
      // A day whose bit is clear keeps the row's default value.
      if ((rr.DayOfWeek & 2) != 0)
      {
          rrdsRow.Sundays = "1";
      }

      if ((rr.DayOfWeek & 4) != 0)
      {
          rrdsRow.Mondays = "1";
      }

      if ((rr.DayOfWeek & 8) != 0)
      {
          rrdsRow.Tuesdays = "1";
      }

      if ((rr.DayOfWeek & 16) != 0)
      {
          rrdsRow.Wednesdays = "1";
      }

      if ((rr.DayOfWeek & 32) != 0)
      {
          rrdsRow.Thursdays = "1";
      }

      if ((rr.DayOfWeek & 64) != 0)
      {
          rrdsRow.Fridays = "1";
      }

      if ((rr.DayOfWeek & 128) != 0)
      {
          rrdsRow.Saturdays = "1";
      }
    }

    /// <summary>
    /// Parses with the invariant culture and default integer style. Null, bad format or overflow
    /// each log a warning and return the default, so a Priority of "abc" becomes 500.
    /// </summary>
    private static int ConvertToInt(string sourceValue, int defaultValue, string valueName)
    {
      try
      {
        return int.Parse(sourceValue, CultureInfo.InvariantCulture);
      }
      catch (ArgumentNullException)
      {
        ts.TraceEvent(TraceEventType.Warning, 0, "{0} NULL, use default {1}", valueName, defaultValue);
        return defaultValue;
      }
      catch (FormatException)
      {
          ts.TraceEvent(TraceEventType.Warning, 0, "{0} has invalid format, use default {1}", valueName, defaultValue);
          return defaultValue;
      }
      catch (OverflowException)
      {
        ts.TraceEvent(TraceEventType.Warning, 0, "{0} is out of range, use default {1}", valueName, defaultValue);
        return defaultValue;
      }
    }

    /// <summary>
    /// Works like ConvertToInt but for short. A NumRetries of "40000" overflows short and falls
    /// back to the default 0.
    /// </summary>
    private static short ConvertToShort(string sourceValue, short defaultValue, string valueName)
    {
      try
      {
          return short.Parse(sourceValue, CultureInfo.InvariantCulture);
      }
      catch (ArgumentNullException)
      {
          ts.TraceEvent(TraceEventType.Warning, 0, "{0} NULL, use default {1}", valueName, defaultValue);
          return defaultValue;
      }
      catch (FormatException)
      {
          ts.TraceEvent(TraceEventType.Warning, 0, "{0} has invalid format, use default {1}", valueName, defaultValue);
          return defaultValue;
      }
      catch (OverflowException)
      {
          ts.TraceEvent(TraceEventType.Warning, 0, "{0} is out of range, use default {1}", valueName, defaultValue);
          return defaultValue;
      }
    }

    /// <summary>
    /// Maps a server view entry onto a file row, with every value written as text. Flags become "1"
    /// or "0", and Deny is the inverse of GrantAccess. When the server returns a null group,
    /// location or user name, that column is left unset. Import never reads RoutingRecordID back.
    /// </summary>
    private static void FillRoutingRecordsRow(RoutingRecordsDS.RoutingRecordsRow rrdsRow, RoutingTableAdminView1Entry rr)
    {
        rrdsRow.CBCPrefix = rr.Prefix;
        rrdsRow.Deny = !rr.GrantAccess ? "1" : "0";
        rrdsRow.Enabled = rr.Enabled ? "1" : "0";
        rrdsRow.Number = rr.NumberFilter;
        rrdsRow.NumRetries = rr.Retries.ToString(CultureInfo.InvariantCulture);
        rrdsRow.Priority = rr.Priority.ToString(CultureInfo.InvariantCulture);
        
        if (rr.IsGroupRestrictionNameNull == false) 
        {
            rrdsRow.SourceGroup = rr.GroupRestrictionName;
        }

        if (rr.IsLocationRestrictionNameNull == false) 
        {
            rrdsRow.SourceLocation = rr.LocationRestrictionName;
        }

        rrdsRow.SourceNumber = rr.SourceNumberRestriction;

        if (rr.IsUserRestrictionNameNull == false) 
        {
            rrdsRow.SourceUser = rr.UserRestrictionName;
        }

        SetTimeRestrictions(rrdsRow, rr);

        rrdsRow.TrunkGroup = rr.PortBundleName;
        rrdsRow.RoutingRecordID = rr.RoutedNumbersEntryID.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Adds one TimeSliceEntry for each weekday flagged as true, and all of them share the same
    /// start and end. A missing StartTime becomes 0 and a missing EndTime becomes 1440. With no day
    /// flagged, no slice is added.
    /// </summary>
    private static void CreateTimeSliceEntries(ref RoutedNumberEntry rr, RoutingRecordsDS.RoutingRecordsRow row)
    {
      short start = ConvertToMinutes(row.StartTime, 0, false, "StartTime");
      short end = ConvertToMinutes(row.EndTime, 1440, true, "EndTime");

      if (ConvertToBool(row.Mondays) == true)
      {
          TimeSliceEntry t = CreateTimeSliceEntry(start, end, SDayOfWeek.Monday);
          rr.TimeSliceEntryCollection.Add(t);
      }

      if (ConvertToBool(row.Tuesdays) == true)
      {
          TimeSliceEntry t = CreateTimeSliceEntry(start, end, SDayOfWeek.Tuesday);
          rr.TimeSliceEntryCollection.Add(t);
      }

      if (ConvertToBool(row.Wednesdays) == true)
      {
          TimeSliceEntry t = CreateTimeSliceEntry(start, end, SDayOfWeek.Wednesday);
          rr.TimeSliceEntryCollection.Add(t);
      }

      if (ConvertToBool(row.Thursdays) == true)
      {
          TimeSliceEntry t = CreateTimeSliceEntry(start, end, SDayOfWeek.Thursday);
          rr.TimeSliceEntryCollection.Add(t);
      }

      if (ConvertToBool(row.Fridays) == true)
      {
          TimeSliceEntry t = CreateTimeSliceEntry(start, end, SDayOfWeek.Friday);
          rr.TimeSliceEntryCollection.Add(t);
      }

      if (ConvertToBool(row.Saturdays) == true)
      {
          TimeSliceEntry t = CreateTimeSliceEntry(start, end, SDayOfWeek.Saturday);
          rr.TimeSliceEntryCollection.Add(t);
      }

      if (ConvertToBool(row.Sundays) == true)
      {
          TimeSliceEntry t = CreateTimeSliceEntry(start, end, SDayOfWeek.Sunday);
          rr.TimeSliceEntryCollection.Add(t);
      }
    }

    private static TimeSliceEntry CreateTimeSliceEntry(short startMinutes, short endMinutes, SDayOfWeek dayOfWeek)
    {
        TimeSliceEntry t = new TimeSliceEntry();
        // The defaults are applied first, then the start, end and day are overwritten.
        t.SetDefaultValues();
        t.StartMinOfDay = startMinutes;
        t.EndMinOfDay = endMinutes;
        t.DayOfWeek = dayOfWeek;
        return t;
    }

    /// <summary>
    /// Parses "HH:mm" text into minutes of the day. An end value gets one extra minute, capped at
    /// 1440. For example, start "08:00" gives 480, end "17:30" gives 1051, and end "23:59" gives
    /// 1440. Only null and format errors fall back to the default.
    /// </summary>
    private static short ConvertToMinutes(string sourceValue, short defaultValue, bool endvalue, string valueName)
    {
      try
      {
        DateTime d = DateTime.ParseExact(sourceValue, "HH:mm", null);
        short minutes = (short)(d.Minute + (d.Hour * 60) + (endvalue ? 1 : 0));
        if (minutes > 1439)
        {
            minutes = 1440;
        }
        
        return minutes;
      }
      catch (ArgumentNullException)
      {
        ts.TraceEvent(TraceEventType.Warning, 0, "{0} NULL, use default {1}", valueName, defaultValue);
        return defaultValue;
      }
      catch (FormatException)
      {
          ts.TraceEvent(TraceEventType.Warning, 0, "{0} has invalid format, use default {1}", valueName, defaultValue);
          return defaultValue;
      }
    }

    /// <summary>
    /// An empty name gives 0 without a warning. An unknown name gives 0 with a warning. Otherwise
    /// the lookup's ID is returned.
    /// </summary>
    private static int ConvertToCDSID(string sourceValue, LookupMethod lookup, string valueName)
    {
        if (string.IsNullOrEmpty(sourceValue))
        {
            return 0;
        }

        int id = lookup(sourceValue);
        if (id == 0)
        {
            ts.TraceEvent(TraceEventType.Warning, 0, "{0} '{1}' not found, value ignored.", valueName, sourceValue);
            return 0;
        }

        return id;
    }

    /// <summary>
    /// True only for "1" or "true", in any case. Null, empty, "yes" or "0" give false, so an empty
    /// Enabled cell disables the record, and an empty Deny cell grants access.
    /// </summary>
    private static bool ConvertToBool(string sourceValue)
    {
        return string.Compare(sourceValue, "1", StringComparison.OrdinalIgnoreCase) == 0
                 || string.Compare(sourceValue, "true", StringComparison.OrdinalIgnoreCase) == 0;
    }

    private RoutedNumberEntry FillRoutingRecordObject(RoutingRecordsDS.RoutingRecordsRow row)
    {
      // The trunk group name is upper-cased before lookup; a row whose trunk group is empty or
      // unknown yields null and is skipped rather than failing the import.
      int bundleID = row.TrunkGroup == null ? 0 : this.cdsTools.LookupTrunkGroupID(row.TrunkGroup.ToUpperInvariant());
      if (bundleID == 0)
      {
          ts.TraceEvent(TraceEventType.Warning, 0, "Trunk group '{0}' not found, skipping record", row.TrunkGroup);
          return null;
      }

      RoutedNumberEntry rr = new RoutedNumberEntry();
      // The /replace pass searches for this description, so records written here are the ones a
      // later /replace removes.
      rr.Description = "ImportRR";
      rr.PortBundleID = bundleID;
      
      rr.Enabled = ConvertToBool(row.Enabled);

      // A missing or unparsable priority becomes 500.
      rr.Priority = (short)ConvertToInt(row.Priority, 500, "Priority");
      rr.GrantAccess = !ConvertToBool(row.Deny);
      rr.NumberFilter = row.IsNumberNull() ? string.Empty : row.Number;
      if (row.IsSourceNumberNull() == false)
      {
          rr.SourceNumberRestriction = row.SourceNumber;
      }

      if (row.IsSourceGroupNull() == false)
      {
          rr.GroupRestriction = ConvertToCDSID(row.SourceGroup, this.cdsTools.LookupGroupID, "SourceGroup");
      }

      if (row.IsSourceLocationNull() == false)
      {
          rr.LocationRestriction = ConvertToCDSID(row.SourceLocation, this.cdsTools.LookupLocationID, "SourceLocation");
      }

      // A user that resolves to an ID takes over from the group and location, which are cleared.
      // If the user name is unknown, the group and location stay as set.
      if (row.IsSourceUserNull() == false)
      {
            int u = ConvertToCDSID(row.SourceUser, this.cdsTools.LookupUserID, "SourceUser");
            if (u != 0)
            {
                rr.SetGroupRestrictionNull();
                rr.SetLocationRestrictionNull();
                rr.UserRestriction = u;
            }
      }

      CreateTimeSliceEntries(ref rr, row);

      rr.Prefix = row.IsCBCPrefixNull() ? string.Empty : row.CBCPrefix;

      // A missing or unparsable retry count becomes 0.
      rr.Retries = ConvertToShort(row.NumRetries, 0, "NumRetries");
      rr.NoFurtherRetries = false;

      return rr;
    }

    /// <summary>
    /// Only the public Dispose passes true, which is the only case where cdsTools is released.
    /// </summary>
    private void Dispose(bool disposing)
    {
      if (this.disposed == false)
      {
        if (disposing == true && this.cdsTools != null)
        {
            this.cdsTools.Dispose();
            this.cdsTools = null;
        }

        this.disposed = true;
      }
    }

    /// <summary>
    /// Returns 2 if the connection fails and 0 after all rows are sent. Errors thrown while opening
    /// or reading the file, or while updating the server, reach the caller.
    /// </summary>
    private int DoImport()
    {
      this.cdsTools = new CDSTools();

      try
      {
          ts.TraceInformation("Connecting to '{0}'", string.IsNullOrEmpty(this.CmdLineServerName ) ? "localhost" : this.CmdLineServerName );
          this.cdsTools.ConnectToCDS(this.CmdLineServerName, this.CmdLineUsername, this.CmdLinePassword);
      }
      catch (SBaseException sx)
      {
          ts.TraceEvent(TraceEventType.Error, 2, "Connection to CDS failed: Error details:\r\n{0}", sx.MessageSummary);
          return 2;
      }
      catch (Exception ex)
      {
          ts.TraceEvent(TraceEventType.Error, 2, "Connection to CDS failed. Error details:\r\n{0}", ex);
          return 2;
      }
      
      ts.TraceInformation("Importing {0}", this.CmdLineFileToProcess);

      // The connection is disposed on exit from this block, but an exception other than a first
      // concurrency conflict propagates without calling DisconnectFromCDS.
      using (OleDbConnection conn = GetConnection(this.CmdLineFileToProcess))
      {
          conn.Open();

          RoutingRecordsDS rrds = new RoutingRecordsDS();
          RoutingRecordsDSTableAdapters.RoutingRecordsTableAdapter adapter = new RoutingRecordsDSTableAdapters.RoutingRecordsTableAdapter();
          adapter.Connection = conn;
          adapter.ClearBeforeFill = true;

          // For .csv, the adapter's table name must be the file name, because that matches the
          // section written into Schema.ini. Workbooks keep the adapter's own table name.
          if (string.Compare(Path.GetExtension(this.CmdLineFileToProcess), ".csv", StringComparison.OrdinalIgnoreCase) == 0)
          {
              adapter.SetTableName(Path.GetFileName(this.CmdLineFileToProcess));
          }
          
          // ClearBeforeFill empties the table before it is filled.
          adapter.Fill(rrds.RoutingRecords);
          ts.TraceInformation("Importing {0} routing records.", rrds.RoutingRecords.Count);

          // Two passes at most: the first attempt plus one retry after a concurrency conflict.
          // Success sets this to 0 to leave the loop; a second conflict is not caught and fails
          // the import.
          int serverRetries = 2;

          // Rows before this index are stored already, so a retry without /replace (which would
          // remove them first) does not add them twice.
          int rowsSent = 0;
          do
          {
            try
            {
              ts.TraceInformation("Getting current routing records");
              PortBundleEnum tge = this.cdsTools.TrunkGroupEnum;

              int chunkSize = this.cmdLineChunkSize > 0 ? this.cmdLineChunkSize : 1000;

              if (this.CmdLineReplace == true)
              {
                // Collects the IDs of every record that carries the import description, so they
                // can be deleted before the new rows are added.
                SIntList importedIDs = tge.GetRoutedNumbersIDsByDescription("ImportRR");
                
                ts.TraceInformation("Removing all {0} existing records with description 'ImportRR*'.", importedIDs.Count);

                SIntList chunkList = new SIntList(this.cmdLineChunkSize);

                // Deletes in groups of chunkSize, and whatever is left is deleted after the loop.
                // For example, 2500 IDs with chunk size 1000 are deleted as 1000, 1000 and then
                // 500.
                for (int i = 0; i < importedIDs.Count; i++)
                {
                    chunkList.Add(importedIDs[i]);
                    if (chunkList.Count % chunkSize == 0)
                    {
                        ts.TraceInformation("Updating database.");
                        tge.DeleteRoutedNumbers(chunkList);
                        chunkList.Clear();
                    }
                }

                if (chunkList.Count > 0)
                {
                    ts.TraceInformation("Updating database.");
                    tge.DeleteRoutedNumbers(chunkList);
                    chunkList.Clear();
                }
              }

              ts.TraceInformation("Adding new records.");
              RoutedNumberEntryCollection collection = new RoutedNumberEntryCollection();

              // With /replace, a retry deletes the imported records again and restarts at row 0.
              // Without it, the retry resumes after the last row that was sent.
              for (int i = this.CmdLineReplace ? 0 : rowsSent; i < rrds.RoutingRecords.Count; i++)
              {
                  RoutingRecordsDS.RoutingRecordsRow row = (RoutingRecordsDS.RoutingRecordsRow)rrds.RoutingRecords.Rows[i];
                                    
                  RoutedNumberEntry rr = FillRoutingRecordObject(row);
                  if (rr != null)
                  {
                      collection.Add(rr);
                      ts.TraceEvent(TraceEventType.Verbose, 0, "Adding record {0},{1},{2},{3}",
                                              row.TrunkGroup,
                                              rr.Enabled,
                                              rr.GrantAccess,
                                              rr.NumberFilter);
                  }
                 
                 // The flush test uses the row index, not the collection size, and rows that were
                 // skipped still count. With chunk size 1000 and 2500 rows, flushes happen at
                 // i=1000 (1001 rows, rowsSent 1001) and i=2000 (1000 rows, rowsSent 2001). The
                 // remaining 499 rows are sent after the loop.
                 if (i > 0 
                  && i % chunkSize == 0)
                  {
                    ts.TraceInformation("Updating database.");
                    tge.AddRoutedNumbers(collection);
                    collection.Clear();
                    rowsSent = i + 1;
                  }
              }

              // This last batch does not update rowsSent, because success ends the loop right
              // after it.
              if (collection.Count > 0)
              {
                  ts.TraceInformation("Updating database.");
                  tge.AddRoutedNumbers(collection);
              }

              serverRetries = 0;
            }
            catch (SDBConcurrencyException cx) when (serverRetries > 1)
            {
                ts.TraceEvent(TraceEventType.Warning, 0, "CDS concurrency exception, trying once more. Details: {0}", cx.MessageSummary);
                serverRetries--;
            }
          }
          while (serverRetries > 0);
      }
      
      // Reached only when the loop completes. Every earlier return or exception skips the
      // disconnect.
      this.cdsTools.DisconnectFromCDS();
      return 0;
    }

    /// <summary>
    /// Returns 2 if the connection fails and 0 once the file is written. Errors from copying the
    /// template or from the OLE DB calls reach the caller.
    /// </summary>
    private int DoExport()
    {
          this.cdsTools = new CDSTools();

          try
          {
              this.cdsTools.ConnectToCDS(this.CmdLineServerName, this.CmdLineUsername, this.CmdLinePassword);
          }
          catch (SBaseException sx)
          {
              ts.TraceEvent(TraceEventType.Error, 2, "Connection to CDS failed: Error details:\r\n{0}", sx.MessageSummary);
              return 2;
          }
          catch (Exception ex)
          {
              ts.TraceEvent(TraceEventType.Error, 2, "Connection to CDS failed. Error details:\r\n{0}", ex);
              return 2;
          }

          Assembly a = Assembly.GetExecutingAssembly();
          
          // The template is looked up next to the executing assembly. Its extension is changed to
          // .xlsx or .csv when the target file uses one of those.
          string templatename = Path.GetDirectoryName(a.Location);
          templatename = Path.Combine(templatename, IpPbxImportRR.Properties.Settings.Default.TemplateExcelFile);
          if (string.Compare(Path.GetExtension(this.CmdLineFileToProcess), ".xlsx", StringComparison.OrdinalIgnoreCase) == 0)
          {
              // Only the extension is swapped; the rest of the path keeps its case.
              templatename = Path.ChangeExtension(templatename, ".xlsx");
          }
          if (string.Compare(Path.GetExtension(this.CmdLineFileToProcess), ".csv", StringComparison.OrdinalIgnoreCase) == 0)
          {
              templatename = Path.ChangeExtension(templatename, ".csv");
          }

          ts.TraceInformation("Using template: {0} to create {1}", templatename, this.CmdLineFileToProcess);
          // copy a clean template to the target directory. Don't want to overwrite our
          // original (stored in bin directory).
          File.Copy(templatename, this.CmdLineFileToProcess, true);

          using (OleDbConnection conn = GetConnection(this.CmdLineFileToProcess))
          {
            conn.Open();
            RoutingRecordsDS rrds = new RoutingRecordsDS();
            RoutingRecordsDSTableAdapters.RoutingRecordsTableAdapter adapter = new RoutingRecordsDSTableAdapters.RoutingRecordsTableAdapter();
            adapter.Connection = conn;
                adapter.ClearBeforeFill = true;

                if (string.Compare(Path.GetExtension(this.CmdLineFileToProcess), ".csv", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    adapter.SetTableName(Path.GetFileName(this.CmdLineFileToProcess));
                }

                // The entries are sorted with the PrefixPriority attribute, so rows are written in
                // that order.
                RoutingTableAdminView1EntrySortableCollection rrc = this.cdsTools.RoutingTableView.CreateSortableFilterCollection();
                rrc.Sort(RoutingTableAdminView1EntrySortableCollection.SortableAttributes.PrefixPriority);
                
                ts.TraceInformation("Exporting {0} routing records ", rrc.Count);

                foreach (RoutingTableAdminView1Entry rr in rrc)
                {
                    RoutingRecordsDS.RoutingRecordsRow row = rrds.RoutingRecords.NewRoutingRecordsRow();
                    FillRoutingRecordsRow(row, rr);
                    rrds.RoutingRecords.AddRoutingRecordsRow(row);
                }

                // Every row is newly added, so Update writes each one into the copied template as
                // an insert.
                adapter.Update(rrds);
          }

          // Like import, this is reached only after the file is written without an error.
          this.cdsTools.DisconnectFromCDS();

          return 0;
    }
  }
}
