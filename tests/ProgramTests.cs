/*
 * Runs the program as its users do, through Program.Main or the built exe under Mono, against the
 * search server stand-in from stubs/ on localhost:9200, with SERVICES_FILE naming a file that each
 * test writes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Xunit;

namespace ElasticSearch2xUpgrader.Tests
{
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Two product services and one other, all Running. The wrong-argument test compares the
        /// whole text, trailing newline included, so any rewrite of the file would fail it.
        /// </summary>
        private const string Services = "ZenveRoProxy Running\nZenveRoWeb Running\nOther Running\n";
        /// <summary>
        /// StartServer and the copy test expect SearchServer.exe and ElasticSearch2xUpgrader.exe to
        /// sit here.
        /// </summary>
        private static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own fresh temp file.
        /// </summary>
        private readonly string servicesFile = Path.GetTempFileName();
        /// <summary>
        /// Stays null unless StartServer ran; Dispose only kills a server that was started.
        /// </summary>
        private Process server;

        /// <summary>
        /// Environment variables belong to the whole process, so each test resets them. The child
        /// processes started through Mono inherit them too. JAVA_HOME is set to "before" so the
        /// tests can see whether the program changed it.
        /// </summary>
        public ProgramTests()
        {
            File.WriteAllText(servicesFile, Services);
            Environment.SetEnvironmentVariable("SERVICES_FILE", servicesFile);
            Environment.SetEnvironmentVariable("JAVA_HOME", "before");
        }

        /// <summary>
        /// Killing the server and waiting for it to exit frees port 9200 before the next test
        /// starts its own server.
        /// </summary>
        public void Dispose()
        {
            if (server != null)
            {
                server.Kill();
                server.WaitForExit();
            }
            File.Delete(servicesFile);
        }

        /// <summary>
        /// Three wrong argument lists: an empty InlineData gives an empty args array, then one with
        /// two paths, then one with a single empty string.
        /// </summary>
        [Theory]
        [InlineData()]
        [InlineData("/opt/jdk", "/opt/other")]
        [InlineData("")]
        public void WrongArgumentsExitWithOneAndDoNothingElse(params string[] args)
        {
            string log;
            Assert.Equal(1, Run(out log, args));

            Assert.Contains("Error - Expected path to the Java JDK installation. Exiting...", log);
            Assert.DoesNotContain("starting", log);
            // Nothing may change on a wrong call: JAVA_HOME keeps its sentinel and the services
            // file is left as written.
            Assert.Equal("before", Environment.GetEnvironmentVariable("JAVA_HOME"));
            Assert.Equal(Services, File.ReadAllText(servicesFile));
        }

        [Fact]
        public void JavaHomeIsSetToTheArgument()
        {
            string log;
            // The exit code is not checked, because no server runs here and only JAVA_HOME
            // matters.
            Run(out log, "/opt/jdk");

            Assert.Equal("/opt/jdk", Environment.GetEnvironmentVariable("JAVA_HOME"));
        }

        [Fact]
        public void RunningProductServicesAreStoppedAndOthersLeftAlone()
        {
            string log;
            Run(out log, "/opt/jdk");

            // Stop rewrites only the matching lines and keeps their order, so Other stays Running
            // in third place.
            Assert.Equal(new[] { "ZenveRoProxy Stopped", "ZenveRoWeb Stopped", "Other Running" }, File.ReadAllLines(servicesFile));
        }

        [Fact]
        public void NoServerIsReportedAndExitsWithZero()
        {
            string log;
            // No server was started, so nothing answers on port 9200.
            Assert.Equal(0, Run(out log, "/opt/jdk"));

            Assert.Contains("There was no Elasticsearch instance detected.", log);
        }

        [Fact]
        public void NoIndexIsReportedAndNothingIsWritten()
        {
            StartServer();

            string log;
            Assert.Equal(0, Run(out log, "/opt/jdk"));

            Assert.Contains("There was no ZenveRo index detected on the Elasticsearch server.", log);
            // A HEAD on the index still gives 404, so the run created no index.
            Assert.Equal(404, Status("HEAD", "/zenvero"));
        }

        [Fact]
        public void ServerOfVersionTwoIsNotMigrated()
        {
            // The server reports 2.1.0, and one document gives it an index so the version check is
            // what stops the run.
            StartServer("2.1.0");
            Load(Enumerable.Repeat(Tuple.Create("cameras", "1", (object)new { name = "A" }), 1));

            string log;
            Assert.Equal(0, Run(out log, "/opt/jdk"));

            Assert.Contains("Skipping migration because the Elasticsearch server is already running v2.0 or greater.", log);
            // The cameras document still has its old name field, so no rename ran.
            Assert.Equal("A", (string)Documents("cameras")["1"]["name"]);
        }

        [Fact]
        public void UpgradedIndexIsNotMigratedAgain()
        {
            StartServer();
            // The sites document already carries siteName, the name that the migration gives a
            // site's name field, and that is what marks the index as upgraded.
            Load(new[] { Tuple.Create("sites", "1", (object)new { siteName = "S" }), Tuple.Create("cameras", "1", (object)new { name = "A" }) });

            string log;
            Assert.Equal(0, Run(out log, "/opt/jdk"));

            Assert.Contains("Skipping migration because the Elasticsearch index has already been upgraded.", log);
            Assert.Equal("A", (string)Documents("cameras")["1"]["name"]);
        }

        [Fact]
        public void EveryRenamedFieldMovesAndEachMappingIsRebuiltFromItsClass()
        {
            StartServer();
            // 1001 systems fill two scroll pages of 1000, the second under a new scroll id.
            var systems = Enumerable.Range(0, 1001).Select(i => Tuple.Create("systems", i.ToString(), (object)new { clientId = i, processor = "P" + i }));
            Load(systems.Concat(new[]
            {
                Tuple.Create("controllers", "c", (object)new { model = "controllerModel", serialNumber = "controllerSerialNumber" }),
                Tuple.Create("gscServers", "g", (object)new { model = "nvrModel", serialNumber = "nvrSerialNumber" }),
                Tuple.Create("arrays", "a", (object)new { name = "arrayName" }),
                Tuple.Create("cameras", "c", (object)new { name = "cameraName", cameraName = "kept only when name is missing" }),
                Tuple.Create("sites", "s", (object)new { name = "siteName" }),
                Tuple.Create("clients", "c", (object)new { processor = "processorType", name = "clientName" })
            }));

            string log;
            Assert.Equal(0, Run(out log, "/opt/jdk"));

            Assert.Contains("All types have been migrated.", log);
            // The count is printed with a thousands separator: 1001 appears as "1,001".
            Assert.Contains("Updated 1,001 systems record(s).", log);
            var renames = new[] { "controllers:model:controllerModel", "controllers:serialNumber:controllerSerialNumber", "gscServers:model:nvrModel",
                "gscServers:serialNumber:nvrSerialNumber", "arrays:name:arrayName", "cameras:name:cameraName", "sites:name:siteName",
                "clients:processor:processorType", "clients:name:clientName" };
            // Each entry splits into type, old field and new field. For example,
            // "cameras:name:cameraName" requires the one cameras document to have cameraName equal
            // to "cameraName" and no name field left.
            foreach (var rename in renames.Select(r => r.Split(':')))
            {
                // Each old value names the field that it must end in.
                var document = Documents(rename[0]).Values.Single();
                Assert.Equal(rename[2], (string)document[rename[2]]);
                Assert.Null(document[rename[1]]);
            }
            var systemDocuments = Documents("systems");
            Assert.Equal(1001, systemDocuments.Count);
            // Id "1000" is the 1001st system, so it can only have been read from the second scroll
            // page. Its processor "P1000" must now sit under physicalProcessorName.
            Assert.Equal("P1000", (string)systemDocuments["1000"]["physicalProcessorName"]);
            Assert.Null(systemDocuments["1000"]["processor"]);
            Assert.Equal("not_analyzed", (string)Mapping("sites")["siteName"]["index"]);
            Assert.True((bool)Mapping("clients")["processorType"]["omit_norms"]);
            // No document has physicalProcessors, so this mapping can only come from the rebuild.
            Assert.Equal("integer", (string)Mapping("systems")["physicalProcessors"]["type"]);
        }

        [Fact]
        public void MissingTypeStopsTheMigrationWithAnError()
        {
            StartServer();
            Load(Enumerable.Repeat(Tuple.Create("cameras", "1", (object)new { name = "A" }), 1));

            string log;
            Assert.Equal(1, Run(out log, "/opt/jdk"));

            Assert.Contains("Failed to delete the 'controllers' mapping from ElasticSearch.", log);
            // The cameras document is unchanged, so the run stopped before it touched any
            // document.
            Assert.Equal("A", (string)Documents("cameras")["1"]["name"]);
        }

        [Fact]
        public void ExeCopiedAloneLoadsItsLibrariesFromItsResources()
        {
            StartServer("2.1.0");
            Load(Enumerable.Repeat(Tuple.Create("cameras", "1", (object)new { name = "A" }), 1));
            // A fresh, empty directory holds only the copied exe, with no libraries next to it.
            var alone = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            File.Copy(Path.Combine(Folder, "ElasticSearch2xUpgrader.exe"), Path.Combine(alone, "ElasticSearch2xUpgrader.exe"));

            var program = Mono(Path.Combine(alone, "ElasticSearch2xUpgrader.exe") + " /opt/jdk");
            // Standard output is read to the end before WaitForExit, so the child cannot block on
            // a full pipe.
            var log = program.StandardOutput.ReadToEnd();
            program.WaitForExit();
            // The directory is removed before the assertions, so a failed assertion does not leave
            // it behind.
            Directory.Delete(alone, true);

            Assert.Equal(0, program.ExitCode);
            Assert.Contains("Skipping migration because the Elasticsearch server is already running v2.0 or greater.", log);
            // The child read SERVICES_FILE from the inherited environment and stopped the first
            // service.
            Assert.Equal("ZenveRoProxy Stopped", File.ReadLines(servicesFile).First());
        }

        /// <summary>
        /// Main must be static, non-public and return int, or the lookup or the cast fails. Console
        /// output is captured and restored in finally, so log is set even when Main throws; Invoke
        /// wraps any such exception in TargetInvocationException.
        /// </summary>
        private static int Run(out string log, params string[] args)
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                var main = typeof(Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
                return (int)main.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(console);
                log = output.ToString();
            }
        }

        private static Process Mono(string arguments)
        {
            // Redirecting standard output requires UseShellExecute to be false.
            return Process.Start(new ProcessStartInfo("mono", arguments) { UseShellExecute = false, RedirectStandardOutput = true });
        }

        /// <summary>
        /// Polls up to 100 times at 100 ms, about ten seconds in all. If the server never answers,
        /// it carries on, and the next request fails instead.
        /// </summary>
        private void StartServer(string version = "1.7.6")
        {
            server = Mono(Path.Combine(Folder, "SearchServer.exe") + " 9200 " + version);
            for (int i = 0; i < 100 && !IsAnswering(); i++)
            {
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Status turns HTTP error replies into codes, so only failures without a response, such as
        /// a refused connection, land here.
        /// </summary>
        private static bool IsAnswering()
        {
            try
            {
                return Status("HEAD", "/") == 200;
            }
            catch (WebException)
            {
                return false;
            }
        }

        /// <summary>
        /// Each document becomes an action line and a source line, each ended by AppendLine, all in
        /// the zenvero index. For example, ("cameras", "1", { name = "A" }) gives
        /// {"index":{"_index":"zenvero","_type":"cameras","_id":"1"}} followed by {"name":"A"}.
        /// </summary>
        private static void Load(IEnumerable<Tuple<string, string, object>> documents)
        {
            var body = new StringBuilder();
            foreach (var document in documents)
            {
                body.AppendLine(JsonConvert.SerializeObject(new { index = new { _index = "zenvero", _type = document.Item1, _id = document.Item2 } }));
                body.AppendLine(JsonConvert.SerializeObject(document.Item3));
            }
            Send("POST", "/_bulk", body.ToString());
        }

        private static Dictionary<string, JObject> Documents(string type)
        {
            // The search asks for pages of up to 5000, so the single scroll request below returns
            // every document of a type as long as there are no more than 5000 of them.
            var scan = Send("POST", "/zenvero/" + type + "/_search?search_type=scan&scroll=1m", "{\"size\":5000}");
            // The body is the bare scroll id, which the server trims and looks up.
            var page = Send("POST", "/_search/scroll?scroll=1m", (string)scan["_scroll_id"]);
            return page["hits"]["hits"].ToDictionary(hit => (string)hit["_id"], hit => (JObject)hit["_source"]);
        }

        private static JObject Mapping(string type)
        {
            return (JObject)Send("GET", "/zenvero/_mapping/" + type, null)["zenvero"]["mappings"][type]["properties"];
        }

        /// <summary>
        /// GET goes through DownloadString and sends no body. Every other method uploads the body.
        /// WebClient throws WebException on an error status, so Send suits only calls that are
        /// expected to succeed.
        /// </summary>
        private static JObject Send(string method, string path, string body)
        {
            using (var client = new WebClient())
            {
                return JObject.Parse(method == "GET" ? client.DownloadString("http://localhost:9200" + path) : client.UploadString("http://localhost:9200" + path, method, body));
            }
        }

        /// <summary>
        /// GetResponse throws WebException on error statuses. The filter returns the code of those
        /// that carry a response, such as a 404 to HEAD, and lets connection failures propagate.
        /// </summary>
        private static int Status(string method, string path)
        {
            var request = WebRequest.Create("http://localhost:9200" + path);
            request.Method = method;
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    return (int)response.StatusCode;
                }
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse)
            {
                return (int)((HttpWebResponse)ex.Response).StatusCode;
            }
        }
    }
}
