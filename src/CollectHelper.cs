/*
 * Collects data from an appliance's HTTP API, a PostgreSQL database and local files, and writes
 * each record as a document into Elasticsearch through a NEST client. All state is static and
 * shared. UebLogin must run first to build the HttpClient and read the asset tag. ElkLogin must
 * run before any Index method, since each one writes through _elk. The asset tag and the run
 * timestamp _date go into every document and shape the index names and document ids. On non-Unix
 * platforms the login and SQL calls target remote hosts instead of localhost, and IndexFile stores
 * placeholder text instead of reading the file.
 */
using Nest;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Dynamic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;

namespace elkcollect.Helper
{
    public static class CollectHelper
    {
        /// <summary>
        /// Filled by UebLogin from the license endpoint. If that request fails it stays null, and
        /// string concatenation then adds nothing to the document ids built from it.
        /// </summary>
        private static string asset_tag;
        /// <summary>
        /// Captured once, so every method in a run shares the same timestamp, the same query start
        /// date and the same index suffix.
        /// </summary>
        private static DateTime _date = DateTime.Now;
        private static HttpClient _httpClient;
        private static ElasticClient _elk;

        /// <summary>
        /// Returns the shared run timestamp and changes no state.
        /// </summary>
        public static DateTime Init()
        {
            return _date;
        }

        /// <summary>
        /// Builds the shared HttpClient with a five-minute timeout and a JSON Accept header, then
        /// reads the asset tag.
        /// </summary>
        public static void UebLogin()
        {
            _httpClient = new HttpClient()
            {
                Timeout = new TimeSpan(0, 5, 0),
                BaseAddress = new Uri("http://localhost")
            };

            _httpClient.DefaultRequestHeaders.Clear();
            _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // On non-Unix platforms the base address moves to the remote API. A login post there
            // returns a token, which is added as an AuthToken default header so every later
            // request sends it. On Unix, requests go to localhost without a token.
            if (Environment.OSVersion.Platform != PlatformID.Unix)
            {
                _httpClient.BaseAddress = new Uri(string.Format("http://{0}:{1}", "appliance-api.example", 80));

                dynamic user = new ExpandoObject();
                user.username = "root";
                user.password = "<password>";

                // The call blocks on .Result. A non-success status throws with the reason phrase
                // before any token header is set.
                var res = _httpClient.PostAsJsonAsync("api/login", (object)user).Result;
                if (!res.IsSuccessStatusCode)
                {
                    throw new Exception(res.ReasonPhrase);
                }

                dynamic obj = res.Content.ReadAsAsync<ExpandoObject>().Result;
                var auth_token = obj.auth_token;


                _httpClient.DefaultRequestHeaders.Add("AuthToken", auth_token);
            }

            Console.Write("[*][ " + DateTime.Now.ToString() + " ] Gettting asset number... ");
            // A failed license request raises nothing; asset_tag keeps its previous value.
            var response = _httpClient.GetAsync(string.Format("api/license")).Result;
            if (response.IsSuccessStatusCode)
            {
                dynamic data = response.Content.ReadAsAsync<ExpandoObject>().Result;


                asset_tag = data.asset_tag;
            }

            Console.WriteLine(asset_tag);
        }

        /// <summary>
        /// Sends a ping with basic authentication. If the ping is invalid, the process exits with
        /// code -1 instead of throwing, so a run never continues against an unreachable cluster.
        /// </summary>
        public static void ElkLogin(string url, string user, string pass)
        {
            Console.WriteLine("[*][ " + DateTime.Now.ToString() + " ] Checking connection with elk... ");
            var uri = new Uri(url);
            var settings = new ConnectionSettings(uri);
            settings.BasicAuthentication(user, pass);

            _elk = new ElasticClient(settings);
            var response = _elk.Ping();

            if (!response.IsValid)
            {
                Console.WriteLine("ERROR: cant connect to elk server");
                Environment.Exit(-1);
            }
        }

        /// <summary>
        /// Fetches job history starting at _date, formatted as two-digit month/day/year with the
        /// invariant culture. Each job is tagged, optionally given its failure output, and indexed.
        /// </summary>
        public static void IndexBackups()
        {
            Console.WriteLine("[*][ " + DateTime.Now.ToString() + " ] Indexing jobs history on ELK...");
            var response = _httpClient.GetAsync(
                string.Format("api/jobs/history/?sid=1&showFlat=true&start_date={0}", _date.ToString("MM/dd/yy", System.Globalization.CultureInfo.InvariantCulture))).Result;
            if (response.IsSuccessStatusCode)
            {
                dynamic obj = response.Content.ReadAsAsync<ExpandoObject>().Result;
                if (obj.data != null)
                {
                    foreach (var x in obj.data)
                    {
                        x.asset_tag = asset_tag;

                        //convert linux timestamp
                        try
                        {
                            // Converts sort_start_time from Unix seconds. If the value is missing
                            // or not numeric, the dynamic call throws and is swallowed, and the
                            // job is indexed without a timestamp.
                            x.timestamp = DateTime.UnixEpoch.AddSeconds(x.sort_start_time);
                        }
                        catch
                        {

                        }



                        // get output
                        if (!(x.backup_id is string) && x.status != "Success")
                        {
                            HttpResponseMessage backup_res = _httpClient.GetAsync(string.Format("api/backups/?sid=1&bid={0}", x.backup_id)).Result;
                            if (backup_res.IsSuccessStatusCode)
                            {
                                dynamic back_out = backup_res.Content.ReadAsAsync<ExpandoObject>().Result;
                                if (back_out.BackupStatus != null && back_out.BackupStatus.Count > 0)
                                {
                                    x.output = back_out.BackupStatus[0].output;
                                }
                            }
                        }


                        // Goes to a monthly index. The id joins the asset tag, asset name, start
                        // time and backup id, so re-indexing the same job replaces its document
                        // instead of adding a copy.
                        _elk.Index((object)x, i => i.Index("ueb-backups-" + _date.ToString("yyyy.MM")).
                            Id(asset_tag + "_" + x.asset_name + "_" + x.sort_start_time + "_" + x.backup_id));
                    }
                }
            }
        }

        /// <summary>
        /// Fetches alerts starting at _date, converts each alert's created text into a timestamp,
        /// and indexes it.
        /// </summary>
        public static void IndexAlerts()
        {
            Console.WriteLine("[*][ " + DateTime.Now.ToString() + " ] Indexing alerts on ELK...");
            var response = _httpClient.GetAsync(
                string.Format("api/reports/system/alerts/?start_date={0}&sid=1", _date.ToString("MM/dd/yy", System.Globalization.CultureInfo.InvariantCulture))).Result;
            if (response.IsSuccessStatusCode)
            {
                dynamic obj = response.Content.ReadAsAsync<ExpandoObject>().Result;
                if (obj.data != null)
                {
                    foreach (var x in obj.data)
                    {
                        //fixing date
                        var time = x.created.Replace(",", "");
                        // After the commas are stripped, the text must match month abbreviation,
                        // day, four-digit year, 12-hour time and AM/PM. Unlike the backup
                        // timestamp, a parse failure here is not caught and ends the whole method.
                        x.timestamp = DateTime.ParseExact(time, "MMM d yyyy h:mm tt", System.Globalization.CultureInfo.InvariantCulture,
                                        System.Globalization.DateTimeStyles.AllowWhiteSpaces);

                        x.asset_tag = asset_tag;

                        // The id asset_tag_id makes repeated runs overwrite each alert's document.
                        _elk.Index((object)x, i => i.Index("ueb-alerts-" + _date.ToString("yyyy.MM")).
                            Id(asset_tag + "_" + x.id));
                    }
                }
            }
        }

        /// <summary>
        /// Builds one document from the appliance details and enriches it with geolocation, license
        /// data, backup status counts and agent presence. It is stored under the asset tag as id,
        /// so the appliance index keeps only the latest snapshot per appliance.
        /// </summary>
        public static void IndexAppliance()
        {
            Console.WriteLine("[*][ " + DateTime.Now.ToString() + " ] Indexing UEB appliance details on ELK...");
            var response = _httpClient.GetAsync(string.Format("api/systems/details")).Result;
            if (response.IsSuccessStatusCode)
            {
                dynamic data = response.Content.ReadAsAsync<ExpandoObject>().Result;

                dynamic appliance = (ExpandoObject)data.appliance;
                appliance.timestamp = _date;
                //fixing time
                try
                {
                    var install_date = (string)appliance.install_date;
                    // Cuts everything after the last space but keeps that space, which the
                    // trailing space in the format string then matches. The dropped final token is
                    // never parsed. Any failure leaves install_date_dt unset.
                    install_date = install_date.Remove(install_date.LastIndexOf(' ') + 1);

                    appliance.install_date_dt = DateTime.ParseExact(install_date, "ddd d MMM yyyy hh:mm:ss tt ", new System.Globalization.CultureInfo("en-US"),
                                System.Globalization.DateTimeStyles.AllowWhiteSpaces);
                }
                catch (Exception ex)
                {

                }

                //location
                response = _httpClient.GetAsync(string.Format("http://freegeoip.net/json/")).Result;
                // The request uses an absolute URL, so it bypasses the base address. Latitude and
                // longitude are joined as "lat,lon" with the invariant culture, so decimals always
                // use a dot.
                if (response.IsSuccessStatusCode)
                {
                    data = response.Content.ReadAsAsync<ExpandoObject>().Result;

                    data.location = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0},{1}", data.latitude, data.longitude);
                    appliance.geoip = data;
                }

                // license
                response = _httpClient.GetAsync(string.Format("api/license/?sid=1")).Result;
                if (response.IsSuccessStatusCode)
                {
                    data = response.Content.ReadAsAsync<ExpandoObject>().Result;

                    try
                    {
                        // The license date uses a different 24-hour format from the appliance
                        // date. A parse failure is swallowed, and the license is still attached.
                        data.install_date_dt = DateTime.ParseExact(data.install_date, "ddd MMM d HH:mm:ss yyyy", new System.Globalization.CultureInfo("en-US"),
                            System.Globalization.DateTimeStyles.AllowWhiteSpaces);
                    }
                    catch (Exception ex)
                    {

                    }

                    appliance.license = data;
                }

                // health status
                response = _httpClient.GetAsync(
                 string.Format("api/jobs/history/?sid=1&showFlat=true&start_date={0}", _date.ToString("MM/dd/yy", System.Globalization.CultureInfo.InvariantCulture))).Result;
                // Repeats the IndexBackups history query and counts the Error, Success and Warning
                // statuses. Jobs with any other status appear in none of the three counts.
                if (response.IsSuccessStatusCode)
                {
                    dynamic obj = response.Content.ReadAsAsync<ExpandoObject>().Result;
                    if (obj.data != null)
                    {
                        dynamic appliance_health = new ExpandoObject();
                        appliance_health.error = ((IEnumerable<dynamic>)obj.data).Count(x => x.status == "Error");
                        appliance_health.ok = ((IEnumerable<dynamic>)obj.data).Count(x => x.status == "Success");
                        appliance_health.warning = ((IEnumerable<dynamic>)obj.data).Count(x => x.status == "Warning");

                        appliance.backups = appliance_health;
                    }

                }

                //agents
                dynamic agents = new ExpandoObject();
                // Checks the processes running on this machine by exact name, whatever the
                // platform.
                if (Process.GetProcesses().FirstOrDefault(x => x.ProcessName == "filebeat") != null)
                {
                    agents.filebeat = true;
                }
                else
                {
                    agents.filebeat = false;
                }

                if (Process.GetProcesses().FirstOrDefault(x => x.ProcessName == "metricbeat") != null)
                {
                    agents.metricbeat = true;
                }
                else
                {
                    agents.metricbeat = false;
                }

                // Records the version of the entry assembly running this collector.
                agents.elkcollect = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString();

                
                appliance.elk = agents;

                _elk.Index((object)appliance, i => i.Index("ueb-appliance").
                            Id(asset_tag));

            }
        }

        /// <summary>
        /// Indexes one text file as a document tagged with a config type.
        /// </summary>
        public static void IndexFile(string path, string type)
        {
            Console.WriteLine("[*][ " + DateTime.Now.ToString() + " ] Indexing " + path + "...");
            var file = "";
            if(Environment.OSVersion.Platform == PlatformID.Unix)
            {
                if (System.IO.File.Exists(path))
                {
                    file = System.IO.File.ReadAllText(path);
                }
                else
                {
                    // A missing file produces message text instead of an exception, so a document
                    // is still indexed.
                    file = " file "+path+" not found";
                }
            }
            else
            {
                file = path + " file sample";
            }

            dynamic obj = new ExpandoObject();
            obj.content = file;
            obj.asset_tag = asset_tag;
            obj.config_type = type;
            obj.timestamp = _date;

            // The id asset_tag_type means each config type keeps one document, replaced on every
            // run.
            _elk.Index((object)obj, i => i.Index("ueb-file").
                           Id(asset_tag + "_" + type)
                           );
        }

        /// <summary>
        /// Indexes the exception object into a daily index. The id is the asset tag followed
        /// directly by a new GUID, so every call adds a new document.
        /// </summary>
        public static void IndexException(Exception ex)
        {
            dynamic obj = new ExpandoObject();
            obj.timestamp = _date;
            obj.exception = ex;

            _elk.Index((object)obj, i => i.Index ("elkcollect-" + _date.ToString("yyyy.MM.dd")).
                           Id(asset_tag + Guid.NewGuid())
                           );
        }

        /// <summary>
        /// Runs a SQL query and indexes each result row as a separate document.
        /// </summary>
        public static void IndexSql(string query_name, string db, string sql)
        {
            Console.WriteLine("[*][ " + DateTime.Now.ToString() + " ] Indexing psql query (" +query_name +")...");
            var host = "localhost";
            var user = "postgres";
            var pass = "";
            // Wrapping the query in row_to_json makes every row come back as one JSON text column,
            // whatever columns the query selects. The sql text is inserted verbatim.
            var command = "select row_to_json(t) from(" + sql + ") t";

            // Non-Unix platforms connect to a remote database with different credentials. Port
            // 5432 is used in both cases.
            if (Environment.OSVersion.Platform != PlatformID.Unix)
            {
                host = "appliance-db.example";
                user = "rdr";
                pass = "<password>";
            }
            using (var conn = new Npgsql.NpgsqlConnection(String.Format("Server={0};Port=5432;User Id={1};Password={2};Database={3}",
                host, user, pass, db)))
            {
                conn.Open();
                var cmd = new Npgsql.NpgsqlCommand(command, conn);
                var reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    string val = reader[0].ToString();
                    // Each JSON row becomes a dynamic object so the asset tag, timestamp and query
                    // name can be added next to the row's own fields.
                    dynamic obj = Newtonsoft.Json.JsonConvert.DeserializeObject<ExpandoObject>(val);
                    obj.asset_tag = asset_tag;
                    obj.timestamp = _date;
                    obj.query_name = query_name;

                    // GUID ids mean that re-running a query adds new documents to the daily index
                    // instead of replacing earlier ones.
                    _elk.Index((object)obj, i => i.Index("ueb-psql-" + _date.ToString("yyyy.MM.dd")).
                            Id(asset_tag + "_" + Guid.NewGuid())
                            );
                }
               // The reader is closed here, and the using block then disposes the connection.
               reader.Close();
            }
        }


    }
}
