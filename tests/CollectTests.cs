/*
 * Checks one full run of the collector end to end. Ran calls Program.Main once, under a culture
 * that writes dates with dots, using a settings file extended with a missing-file entry, then
 * caches the date that CollectHelper.Init returns. Each test first touches Ran.Value so the run
 * has happened before it reads anything. It then reads the JSON documents written under Store
 * through Doc or Docs: one folder per index and one <id>.json file per document. The last test
 * instead starts the built program as a process of its own.
 */
using elkcollect.Helper;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace elkcollect.Tests
{
    /// <summary>
    /// Runs the program once against the stand-ins that stubs/up.sh starts, then reads what the
    /// Elasticsearch stand-in stored in stubs/es-data.
    /// </summary>
    public class CollectTests
    {
        private static readonly string Store = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/es-data"));
        /// <summary>
        /// Lazy makes the run happen only once for all tests in the class. If Main throws, Lazy
        /// caches that exception and every test reading Value fails with it.
        /// </summary>
        private static readonly Lazy<DateTime> Ran = new Lazy<DateTime>(() =>
        {
            if (Directory.Exists(Store))
            {
                // Clearing earlier results keeps counts such as Assert.Single and files.Length >=
                // 10 limited to what this run wrote.
                Directory.Delete(Store, true);
            }
            // The settings come from the elkcollect.json copied to the test output folder, so the
            // run uses the same jobs the program would.
            var settings = Settings();
            ((JArray)settings["files"]).Add(new JObject { ["path"] = "/nonexistent/elkcollect.conf", ["type"] = "missing" });
            // A culture that writes dates with dots: the appliance still gets its MM/dd/yy dates.
            var culture = CultureInfo.CurrentCulture;
            // The culture is restored in finally, so a throwing Main does not leave de-DE set for
            // later tests.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                // Main takes the temp path as args[0] instead of the default elkcollect.json next
                // to the program.
                Program.Main(new[] { Write(settings) });
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
            // This is called after the run. The DateTime it returns supplies the yyyy.MM and
            // yyyy.MM.dd suffixes that the tests append to index names.
            return CollectHelper.Init();
        });

        private static JObject Settings()
        {
            return JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "elkcollect.json")));
        }

        private static string Write(JObject settings)
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, settings.ToString());
            return path;
        }

        private static JObject[] Docs(string index)
        {
            var folder = Path.Combine(Store, index);
            // A missing index folder yields an empty array, so the test fails on its own assertion
            // rather than on DirectoryNotFoundException.
            return Directory.Exists(folder)
                ? Directory.GetFiles(folder).Select(f => JObject.Parse(File.ReadAllText(f))).ToArray()
                : new JObject[0];
        }

        private static JObject Doc(string index, string id)
        {
            // An absent document makes File.ReadAllText throw, which fails the calling test.
            return JObject.Parse(File.ReadAllText(Path.Combine(Store, index, id + ".json")));
        }

        [Fact]
        public void EveryDocumentCarriesTheAssetTag()
        {
            Ran.Value.ToString();
            // Every id starts with the asset tag; the appliance document has it as its id only.
            var files = Directory.GetFiles(Store, "*.json", SearchOption.AllDirectories);
            Assert.True(files.Length >= 10);
            Assert.All(files, f => Assert.StartsWith("UEB-0001", Path.GetFileName(f)));
            // Only ueb- folders other than ueb-appliance are checked for asset_tag; the
            // elkcollect- error index is skipped. The match uses forward slashes, as paths appear
            // on Unix.
            Assert.All(files.Where(f => f.Contains("/ueb-") && !f.Contains("/ueb-appliance/")),
                f => Assert.Equal("UEB-0001", (string)JObject.Parse(File.ReadAllText(f))["asset_tag"]));
        }

        [Fact]
        public void ApplianceIsIndexedWithDatesLocationLicenceBackupsAndAgents()
        {
            Ran.Value.ToString();
            var doc = Doc("ueb-appliance", "UEB-0001");
            Assert.Equal(new DateTime(2020, 3, 2, 14, 5, 9), (DateTime)doc["install_date_dt"]);
            Assert.Equal("51.5,-0.12", (string)doc["geoip"]["location"]);
            Assert.Equal(new DateTime(2020, 3, 2, 14, 5, 9), (DateTime)doc["license"]["install_date_dt"]);
            Assert.Equal(1, (int)doc["backups"]["error"]);
            Assert.Equal(1, (int)doc["backups"]["ok"]);
            Assert.Equal(1, (int)doc["backups"]["warning"]);
            Assert.False((bool)doc["elk"]["filebeat"]);
            Assert.Equal(System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString(), (string)doc["elk"]["elkcollect"]);
        }

        [Fact]
        public void BackupsGetTimestampAndOnlyNumericFailedOnesTheirOutput()
        {
            var index = "ueb-backups-" + Ran.Value.ToString("yyyy.MM");
            var failed = Doc(index, "UEB-0001_web01_1797127200_42");
            Assert.Equal(new DateTime(2026, 12, 13, 2, 0, 0, DateTimeKind.Utc), ((DateTime)failed["timestamp"]).ToUniversalTime());
            Assert.Equal("error: no space left on /backups", (string)failed["output"]);
            Assert.Null(Doc(index, "UEB-0001_db01_1797130800_43")["output"]);
            Assert.Null(Doc(index, "UEB-0001_mail01_1797134400_44")["output"]);
        }

        [Fact]
        public void AlertsGetTimestampParsedFromCreated()
        {
            var index = "ueb-alerts-" + Ran.Value.ToString("yyyy.MM");
            Assert.Equal(new DateTime(2026, 12, 12, 15, 7, 0), (DateTime)Doc(index, "UEB-0001_1")["timestamp"]);
            Assert.Equal(new DateTime(2026, 12, 13, 10, 15, 0), (DateTime)Doc(index, "UEB-0001_2")["timestamp"]);
        }

        [Fact]
        public void AlertInAnotherShapeIsRecordedAsException()
        {
            var errors = Docs("elkcollect-" + Ran.Value.ToString("yyyy.MM.dd"));
            // Assert.Single covers the whole run: it holds only if every other job, including the
            // nonexistent file entry, finished without throwing.
            var error = Assert.Single(errors);
            Assert.Equal("System.FormatException", (string)error["exception"]["className"]);
            Assert.Contains("2026-12-13 11:00", (string)error["exception"]["message"]);
            // The alert that fails to parse leaves no document, while the alerts checked in the
            // previous test are still stored.
            Assert.False(File.Exists(Path.Combine(Store, "ueb-alerts-" + Ran.Value.ToString("yyyy.MM"), "UEB-0001_3.json")));
        }

        [Fact]
        public void FilesAreIndexedPresentOrMissing()
        {
            Ran.Value.ToString();
            var present = Doc("ueb-file", "UEB-0001_hostname");
            Assert.Equal(File.ReadAllText("/etc/hostname"), (string)present["content"]);
            Assert.Equal("hostname", (string)present["config_type"]);
            // The expected text begins with a space and must match exactly.
            Assert.Equal(" file /nonexistent/elkcollect.conf not found", (string)Doc("ueb-file", "UEB-0001_missing")["content"]);
        }

        [Fact]
        public void QueryRowsAreIndexedOneDocumentEach()
        {
            var docs = Docs("ueb-psql-" + Ran.Value.ToString("yyyy.MM.dd"));
            // More than one document shows that each result row becomes its own document, not one
            // document per query.
            Assert.True(docs.Length > 1);
            Assert.Contains(docs, d => (string)d["datname"] == "postgres");
            Assert.All(docs, d =>
            {
                Assert.NotNull(d["datallowconn"]);
                Assert.Equal("databases", (string)d["query_name"]);
                Assert.NotNull(d["timestamp"]);
            });
        }

        [Fact]
        public void WrongElkPasswordStopsTheProgram()
        {
            var settings = Settings();
            settings["elk"]["pass"] = "wrong";
            // A separate process is used because a failed login is expected to end the program
            // with exit code 255, which in-process would end the test host too.
            var start = new ProcessStartInfo("dotnet", "elkcollect.dll " + Write(settings))
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardOutput = true
            };
            using (var process = Process.Start(start))
            {
                // Output is read to the end before WaitForExit, so a full pipe buffer cannot block
                // the child process.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Contains("ERROR: cant connect to elk server", output);
                Assert.Equal(255, process.ExitCode);
            }
        }
    }
}
