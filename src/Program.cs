using elkcollect.Helper;
using Newtonsoft.Json.Linq;
using System;
using System.IO;

namespace elkcollect
{
    public class Program
    {
        /// <summary>
        /// Reads the settings (the path in the first argument, else elkcollect.json in the
        /// program's folder), logs in to the appliance and Elasticsearch, then runs each job.
        /// </summary>
        public static void Main(string[] args)
        {
            var path = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "elkcollect.json");
            dynamic settings = JObject.Parse(File.ReadAllText(path));

            CollectHelper.Init();
            CollectHelper.UebLogin();
            CollectHelper.ElkLogin((string)settings.elk.url, (string)settings.elk.user, (string)settings.elk.pass);

            Run(() => CollectHelper.IndexAppliance());
            Run(() => CollectHelper.IndexBackups());
            Run(() => CollectHelper.IndexAlerts());
            foreach (var file in settings.files)
            {
                Run(() => CollectHelper.IndexFile((string)file.path, (string)file.type));
            }
            foreach (var query in settings.queries)
            {
                Run(() => CollectHelper.IndexSql((string)query.name, (string)query.db, (string)query.sql));
            }
        }

        // A failing job is printed and recorded in Elasticsearch; the others still run.
        private static void Run(Action job)
        {
            try
            {
                job();
            }
            catch (Exception ex)
            {
                Console.WriteLine("ERROR: " + ex.Message);
                CollectHelper.IndexException(ex);
            }
        }
    }
}
