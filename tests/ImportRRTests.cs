/*
 * Runs the built program as a separate dotnet process, as a user would, and checks its exit code,
 * console text and the RoutedNumber records it leaves in an XML store. xUnit makes a new instance
 * for each test, so the constructor gives every test a fresh temp folder with its own copy of the
 * sample store and Schema.ini, and Dispose deletes it. Run points IPPBX_CDS_STORE at that copy and
 * starts the program in the folder, so relative names such as routes.csv resolve there. Import
 * writes a CSV under Header, Records reads the store back by Description, and Describe flattens a
 * record into one comparable string.
 */
namespace IpPbxImportRR.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text.RegularExpressions;
    using System.Xml.Linq;

    using Xunit;

    /// <summary>
    /// Starts the built program as a user does, in a folder of its own with a copy of the sample
    /// store of the stand-in configuration data service and the Schema.ini for CSV files.
    /// </summary>
    public sealed class ImportRRTests : IDisposable
    {
        /// <summary>
        /// Twenty-one columns, fourteen settings then one flag per weekday from Monday to Sunday.
        /// Every CSV row in these tests must have exactly 21 fields in this order. The export test
        /// also expects this same line as the first line the program writes.
        /// </summary>
        private const string Header = "RoutingRecordID,TrunkGroup,Number,CBCPrefix,Priority,Enabled,Deny,NumRetries,SourceNumber,"
            + "SourceUser,SourceGroup,SourceLocation,StartTime,EndTime,Mondays,Tuesdays,Wednesdays,Thursdays,Fridays,Saturdays,Sundays";

        /// <summary>
        /// CreateTempSubdirectory makes a new, uniquely named folder under the temp path, so tests
        /// that run at the same time don't share files.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("ImportRR").FullName;

        private readonly string store;

        public ImportRRTests()
        {
            this.store = Path.Combine(this.folder, "store.xml");
            File.Copy(Metadata("SampleStore"), this.store);
            // Schema.ini is taken from the folder that holds the program assembly. A test may
            // overwrite this copy without touching the original.
            File.Copy(Path.Combine(Path.GetDirectoryName(Metadata("Program")), "Schema.ini"), Path.Combine(this.folder, "Schema.ini"));
        }

        public void Dispose()
        {
            Directory.Delete(this.folder, true);
        }

        [Fact]
        public void HelpShowsTheTitleAndEverySwitch()
        {
            (int code, string output) = this.Run("/?");

            // Help output is expected to end with exit code 1 rather than 0.
            Assert.Equal(1, code);
            Assert.Contains("IpPbxImportRR.dll", output);
            Assert.Contains("Import routing records into VelvodexWare database", output);
            foreach (string name in new[] { "import", "export", "server", "file", "username", "password", "?", "replace", "chunksize" })
            {
                Assert.Contains("/" + name, output);
            }
        }

        /// <summary>
        /// Everything after the message goes to params args. The cases also cover the short form -i
        /// and the /f:value form.
        /// </summary>
        [Theory]
        [InlineData("Only /import or /export are allowed, not both.", "/import", "/export", "/file", "routes.csv")]
        [InlineData("Either /import or /export have to be specified.", "/file", "routes.csv")]
        [InlineData("No file given to import.", "-i")]
        [InlineData("File not found: missing.xls.", "/import", "/f:missing.xls")]
        public void ArgumentChecksStopWithExitCode1(string message, params string[] args)
        {
            (int code, string output) = this.Run(args);

            Assert.Equal(1, code);
            Assert.Contains(message, output);
        }

        [Fact]
        public void FileWithAnotherExtensionStops()
        {
            (int code, string output) = this.Run("/import", "/file", "routes.txt");

            // Only a nonzero code is required here, not a particular value.
            Assert.NotEqual(0, code);
            Assert.Contains("Expected a .xls, .xlsx or .csv file", output);
        }

        [Fact]
        public void ImportOfCsvStoresEachKnownTrunkGroupsRow()
        {
            // The first row's lowercase names must still match the trunk group, group and location
            // (ids 1), so name lookups are expected to ignore case. The empty-trunk and
            // unknown-trunk rows are skipped. The quoted "1,2" keeps its comma as one field.
            string output = this.Import(
                ",sip provider,0041.*,0,100,1,0,2,0791234567,,sales team,HEAD OFFICE,08:30,17:00,1,,1,,,,",
                ",Unknown Trunk,0049.*,0,100,1,0,2,,,,,,,1,,,,,,",
                ",,0049.*,0,100,1,0,2,,,,,,,1,,,,,,",
                ",ISDN MAIN,\"1,2\",,high,0,1,,,nobody,support,nowhere,,,,,,,,1,");

            Assert.Contains("Trunk group 'Unknown Trunk' not found, skipping record", output);
            Assert.Contains("Trunk group '' not found, skipping record", output);
            Assert.Contains("Priority has invalid format, use default 500", output);
            Assert.Contains("SourceUser 'nobody' not found, value ignored.", output);
            Assert.Contains("SourceLocation 'nowhere' not found, value ignored.", output);
            List<XElement> records = this.Records("ImportRR");
            Assert.Equal(2, records.Count);
            // 08:30 gives 8*60+30 = 510. 17:00 gives 1021, one past 17*60 = 1020, so the end
            // minute is exclusive. Enabled 1 gives true and Deny 0 gives GrantAccess=true.
            Assert.Equal(
                "PortBundleID=1 Prefix=0 NumberFilter=0041.* Priority=100 Enabled=true GrantAccess=true Retries=2 "
                + "SourceNumberRestriction=0791234567 UserRestriction=0 GroupRestriction=1 LocationRestriction=1 Monday:510-1021 Wednesday:510-1021",
                Describe(records[0]));
            // Priority "high" falls back to 500, and the empty NumRetries becomes 0. The unknown
            // user and location become 0, while "support" resolves to group 2. Prefix= is an empty
            // string. SourceNumberRestriction is absent because XmlSerializer writes no attribute
            // for a null string.
            Assert.Equal(
                "PortBundleID=2 Prefix= NumberFilter=1,2 Priority=500 Enabled=false GrantAccess=false Retries=0 "
                + "UserRestriction=0 GroupRestriction=2 LocationRestriction=0 Saturday:0-1440",
                Describe(records[1]));
        }

        [Fact]
        public void ImportOfCsvGivenWithItsFolderUsesItsSectionOfSchemaIni()
        {
            // The delimiter ';' is declared only under the [RoutingTableTemplate.csv] section,
            // while the data file is 2024.csv and is given by its full path. The test passes only
            // if that section is applied to this file and its one row is read.
            File.WriteAllText(Path.Combine(this.folder, "Schema.ini"), "[RoutingTableTemplate.csv]\r\nColNameHeader=True\r\nFormat=Delimited(;)\r\n");
            string file = Path.Combine(this.folder, "2024.csv");
            File.WriteAllLines(file, new[] { Header.Replace(',', ';'), ";SIP Provider;0041.*;;;1;;;;;;;;;1;;;;;;" });

            Assert.Equal(0, this.Run("/import", "/file", file).Code);
            Assert.Single(this.Records("ImportRR"));
        }

        [Theory]
        [InlineData("routes.csv")]
        [InlineData("routes.xls")]
        [InlineData("routes.xlsx")]
        public void ExportedFileImportsAgain(string file)
        {
            // Exports the store's routed numbers and then imports that file again. The re-imported
            // copy must come back with the listed values, through each of the three formats.
            Assert.Equal(0, this.Run("/export", "/file", file).Code);
            (int code, string output) = this.Run("/import", "/file", file);

            Assert.Equal(0, code);
            Assert.Contains("Importing 1 routing records.", output);
            XElement record = Assert.Single(this.Records("ImportRR"));
            Assert.Equal(
                "PortBundleID=2 Prefix= NumberFilter=112 Priority=10 Enabled=true GrantAccess=true Retries=1 "
                + "UserRestriction=0 GroupRestriction=2 LocationRestriction=1 Monday:480-1021 Friday:480-1021",
                Describe(record));
        }

        [Fact]
        public void ReplaceRemovesOnlyEarlierImports()
        {
            // Stores two ImportRR records first. The second run imports the same routes.csv, so
            // with /replace the count stays 2 instead of growing to 4.
            this.Import(",SIP Provider,1,,,1,,,,,,,,,1,,,,,,", ",SIP Provider,2,,,1,,,,,,,,,1,,,,,,");
            (int code, string output) = this.Run("/import", "/replace", "/file", "routes.csv");

            Assert.Equal(0, code);
            Assert.Contains("Removing all 2 existing records with description 'ImportRR*'.", output);
            Assert.Equal(2, this.Records("ImportRR").Count);
            // The hand-made record must survive, because its Description doesn't start with
            // "ImportRR".
            Assert.Single(this.Records("Emergency, by hand"));
        }

        [Fact]
        public void ChunkSizeSendsTheRecordsInBatches()
        {
            string row = ",SIP Provider,1,,,1,,,,,,,,,1,,,,,,";
            File.WriteAllLines(Path.Combine(this.folder, "routes.csv"), new[] { Header, row, row, row, row, row });

            // Rows 0 to 2 go at row index 2, rows 3 and 4 at index 4.
            (int code, string output) = this.Run("/import", "/chunksize", "2", "/file", "routes.csv");

            Assert.Equal(0, code);
            // Five rows with chunk size 2 are expected to produce exactly two batch messages, yet
            // all five records must be stored.
            Assert.Equal(2, Regex.Matches(output, "Updating database").Count);
            Assert.Equal(5, this.Records("ImportRR").Count);
        }

        [Theory]
        [InlineData("/import")]
        [InlineData("/export")]
        public void UnreachableStoreFailsTheConnection(string job)
        {
            File.WriteAllLines(Path.Combine(this.folder, "routes.csv"), new[] { Header });
            File.Delete(this.store);

            (int code, string output) = this.Run(job, "/file", "routes.csv");

            Assert.Equal(2, code);
            Assert.Contains("Connection to CDS failed", output);
        }

        [Fact]
        public void ExportSortsByPrefixAndPriorityAndWritesTimesAndDays()
        {
            // Three records. The first has no slices, the second has a Sunday slice and a flags
            // slice written space-separated as XmlSerializer expects, and the third has start 900
            // after end 480. Where Enabled and GrantAccess are absent they read as false.
            File.WriteAllText(this.store, "<CDS><TrunkGroup id=\"1\" name=\"SIP Provider\" />"
                + "<RoutedNumber RoutedNumbersEntryID=\"1\" PortBundleID=\"1\" Prefix=\"1\" Priority=\"5\" />"
                + "<RoutedNumber RoutedNumbersEntryID=\"2\" PortBundleID=\"1\" Prefix=\"0\" Priority=\"20\">"
                + "<TimeSlice DayOfWeek=\"Sunday\" StartMinOfDay=\"600\" EndMinOfDay=\"1440\" />"
                + "<TimeSlice DayOfWeek=\"Tuesday Thursday Saturday\" StartMinOfDay=\"600\" EndMinOfDay=\"1440\" /></RoutedNumber>"
                + "<RoutedNumber RoutedNumbersEntryID=\"3\" PortBundleID=\"1\" Prefix=\"0\" Priority=\"10\" Enabled=\"true\" GrantAccess=\"true\">"
                + "<TimeSlice DayOfWeek=\"Monday\" StartMinOfDay=\"900\" EndMinOfDay=\"480\" /></RoutedNumber></CDS>");

            // The rows are expected ordered by Prefix with ordinal comparison ("0" before "1"),
            // then by Priority (10 before 20). An Enabled of false exports as 0, and a GrantAccess
            // of false exports as Deny 1. Start 600 exports as 10:00, and end 1440 exports as
            // 23:59.
            Assert.Equal(0, this.Run("/export", "/file", "routes.csv").Code);

            // An inverted range and a record without time slices become the whole day.
            Assert.Equal(
                new[]
                {
                    Header,
                    "3,SIP Provider,,0,10,1,0,0,,,,,00:00,23:59,1,,,,,,",
                    "2,SIP Provider,,0,20,0,1,0,,,,,10:00,23:59,,1,,1,,1,1",
                    "1,SIP Provider,,1,5,0,1,0,,,,,00:00,23:59,,,,,,,",
                },
                File.ReadAllLines(Path.Combine(this.folder, "routes.csv")));
        }

        [Theory]
        [InlineData(",", "0-1440")]
        [InlineData("08:30,17:00", "510-1021")]
        [InlineData("00:00,23:59", "0-1440")]
        [InlineData("8.30,never", "0-1440")]
        public void ImportConvertsStartAndEndTimes(string times, string minutes)
        {
            // Twelve fields come before the times, and ",,,,,,,1" sets only the Sundays flag. So
            // the single record ends with one Sunday slice, and its minutes show how StartTime and
            // EndTime were converted. Empty or unparsable times give the whole day, and 23:59
            // gives 1439+1 = 1440.
            this.Import(",SIP Provider,1,,,1,,,,,,," + times + ",,,,,,,1");

            Assert.EndsWith(" Sunday:" + minutes, Describe(Assert.Single(this.Records("ImportRR"))));
        }

        [Fact]
        public void ImportMakesOneTimeSlicePerFlaggedDay()
        {
            // TRUE and 1 both count as a set day, while 0, x and empty don't. The second row
            // therefore gets no TimeSlice at all, and its description ends at the last attribute.
            this.Import(",SIP Provider,1,,,1,,,,,,,,,1,TRUE,1,1,1,1,1", ",SIP Provider,2,,,1,,,,,,,,,0,x,,,,,");

            List<XElement> records = this.Records("ImportRR");
            Assert.EndsWith(" Monday:0-1440 Tuesday:0-1440 Wednesday:0-1440 Thursday:0-1440 Friday:0-1440 Saturday:0-1440 Sunday:0-1440", Describe(records[0]));
            Assert.EndsWith("LocationRestriction=0", Describe(records[1]));
        }

        [Fact]
        public void KnownUserRestrictionClearsGroupAndLocation()
        {
            // The first row's user exists in the sample store (id 1), so its group and location
            // are expected to be cleared to 0. The second row's user "Nobody" doesn't match, so
            // its group and location are kept.
            this.Import(",SIP Provider,1,,,1,,,,Alice Smith,Sales Team,Head Office,,,,,,,,,", ",SIP Provider,2,,,1,,,,Nobody,Sales Team,Head Office,,,,,,,,,");

            List<XElement> records = this.Records("ImportRR");
            Assert.Contains("UserRestriction=1 GroupRestriction=0 LocationRestriction=0", Describe(records[0]));
            Assert.Contains("UserRestriction=0 GroupRestriction=1 LocationRestriction=1", Describe(records[1]));
        }

        private static string Metadata(string key)
        {
            // Reads metadata attributes from the test assembly. Single throws if the key is
            // missing or given twice.
            return typeof(ImportRRTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value;
        }

        /// <summary>
        /// A stored record's values but for its id and description, then its time slices.
        /// </summary>
        private static string Describe(XElement record)
        {
            // The attributes come in document order, which XmlSerializer writes in
            // RoutedNumberEntry's property order, so the expected strings must follow that order.
            // NoFurtherRetries is left out as well.
            IEnumerable<string> values = record.Attributes()
                .Where(a => a.Name != "RoutedNumbersEntryID" && a.Name != "Description" && a.Name != "NoFurtherRetries")
                .Select(a => a.Name + "=" + a.Value);
            // Each slice appears as Day:start-end, for example Monday:510-1021.
            IEnumerable<string> slices = record.Elements("TimeSlice")
                .Select(s => s.Attribute("DayOfWeek").Value + ":" + s.Attribute("StartMinOfDay").Value + "-" + s.Attribute("EndMinOfDay").Value);
            return string.Join(" ", values.Concat(slices));
        }

        private string Import(params string[] rows)
        {
            // Overwrites routes.csv on each call, and demands exit code 0 before it hands back the
            // output for message checks.
            File.WriteAllLines(Path.Combine(this.folder, "routes.csv"), new[] { Header }.Concat(rows));
            (int code, string output) = this.Run("/import", "/file", "routes.csv");
            Assert.Equal(0, code);
            return output;
        }

        private List<XElement> Records(string description)
        {
            // The string cast gives null for a record with no Description attribute instead of
            // throwing, so such records simply don't match.
            return XDocument.Load(this.store).Root.Elements("RoutedNumber").Where(r => (string)r.Attribute("Description") == description).ToList();
        }

        private (int Code, string Output) Run(params string[] args)
        {
            // The test starts the program assembly through dotnet rather than running an
            // executable. ArgumentList passes each argument as it stands, so paths with spaces and
            // forms such as /f:x need no quoting.
            ProcessStartInfo start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = this.folder,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.ArgumentList.Add(Metadata("Program"));
            args.ToList().ForEach(start.ArgumentList.Add);
            start.Environment["IPPBX_CDS_STORE"] = this.store;
            using (Process process = Process.Start(start))
            {
                // Stderr is read asynchronously while stdout is read to its end. This way a full
                // pipe on one stream can't block the child while the test waits on the other.
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Stdout and stderr are joined, so a message is found whichever stream the program
                // writes it to.
                return (process.ExitCode, output + error.Result);
            }
        }
    }
}
