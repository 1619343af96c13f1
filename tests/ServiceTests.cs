/*
 * Exercises the service side: the pipe's text command dispatcher, the updater against a local
 * update server, and the ML advisor run on hand-written data folders. The updater test starts a
 * server on port 4482 and points the updateServerUrl setting at it. That server offers a zip
 * package, a hash file and a version file, which the test changes between three update checks. The
 * advisor tests give MLAdvisorEngine a temporary folder and replace its speed test and update
 * providers with fixed answers. They then read the JSON files the engine writes under ML.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using JalnoTec.ML;
using Newtonsoft.Json.Linq;
using PipeComunicator;
using Xunit;

namespace Security.Tests
{
    /// <summary>The main service's pipe commands, updater and advisor.</summary>
    [Collection("Session")]
    public class ServiceTests
    {
        [Fact]
        public void PipeMessagesAreDispatchedByCommand()
        {
            // Replies are plain strings. Command names match regardless of case, as "TEST=x" and
            // "fileexists" show; a parameter follows "=" and a runfunction argument follows ":".
            Assert.Equal("test_received", PipeServer.ProcessMessage("test"));
            Assert.Equal("test_received_with_param: x", PipeServer.ProcessMessage("TEST=x"));
            Assert.Equal("true", PipeServer.ProcessMessage("runfunction=FileExists:/etc/hostname"));
            Assert.Equal("false", PipeServer.ProcessMessage("runfunction=fileexists:/no/such/file"));
            // FileExists takes one argument, so calling it with none reports the expected and
            // received counts instead of running it.
            Assert.Equal("parameter_mismatch: expected 1, received 0", PipeServer.ProcessMessage("runfunction=FileExists"));
            Assert.Equal("unknown_function", PipeServer.ProcessMessage("runfunction=NoSuchFunction:1"));
            Assert.Equal("invalid_function_call", PipeServer.ProcessMessage("runfunction"));
            Assert.Equal("stop_service_param_missing", PipeServer.ProcessMessage("stop_service"));
            Assert.Equal("messagebox_param_missing", PipeServer.ProcessMessage("messagebox"));
            Assert.Equal("message_logged_in_service_log: hello", PipeServer.ProcessMessage("log_service=hello"));
            Assert.Equal("unknown_command", PipeServer.ProcessMessage("nonsense"));

            string received = null;
            // The handler records the command and its parameter, which shows that update_app
            // raises CommandReceived with the text after "=".
            Action<string, string> handler = (command, parameter) => received = command + ":" + parameter;
            PipeServer.CommandEvents.CommandReceived += handler;
            try
            {
                Assert.Equal("app_updating", PipeServer.ProcessMessage("update_app=/i pkg.msi"));
                Assert.Equal("update_app:/i pkg.msi", received);
            }
            finally
            {
                // Unsubscribing in finally keeps the static event from holding this handler for
                // later tests.
                PipeServer.CommandEvents.CommandReceived -= handler;
            }
        }

        /// <summary>
        /// Produces lowercase hex with no dashes, the form written to integrity.dat. The test shows
        /// that the zeros file is refused and this hash is accepted.
        /// </summary>
        private static string Sha1(string path)
        {
            using (var sha = SHA1.Create())
                return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", "").ToLower();
        }

        [Fact]
        public async Task UpdatesAreStagedOnlyWhenNewerAndIntact()
        {
            // A fresh folder for each run keeps packages from earlier runs out of the served
            // files.
            string served = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "updates-" + Guid.NewGuid().ToString("N"))).FullName;
            string package = Path.Combine(served, "update.package");
            using (var zip = ZipFile.Open(package, ZipArchiveMode.Create))
                using (var writer = new StreamWriter(zip.CreateEntry("new-file.txt").Open()))
                    writer.Write("from the update");
            var server = ApiServer.UpdateServer.Start(4482, served);
            Config.ManageConfiguration.UpdateMainAppConfiguration("updateServerUrl", "http://127.0.0.1:4482/");
            // A staged update lands in a folder named after the offered version.
            string staging = Path.Combine(datalib.JalnoTecData.IGCommonDataFolder, "99.1.0.0");
            try
            {
                // Forty zeros have the length of a SHA-1 hex digest but do not match the package,
                // so the first check has to refuse it.
                File.WriteAllText(Path.Combine(served, "integrity.dat"), new string('0', 40));
                File.WriteAllText(Path.Combine(served, "update_version.json"), "{\"version\":\"99.1.0.0\"}");
                await Service.UpdateHelper.checkUpdates();
                Assert.False(Directory.Exists(staging), "a package whose hash differs is refused");

                File.WriteAllText(Path.Combine(served, "integrity.dat"), Sha1(package));
                await Service.UpdateHelper.checkUpdates();
                Assert.Equal("from the update", File.ReadAllText(Path.Combine(staging, "new-file.txt")));
                Assert.True(File.Exists(Path.Combine(staging, "Security.Tests.dll")), "the installation is copied under the package");
                // Removing the staging folder makes the third check's assertion depend on that
                // check alone.
                Directory.Delete(staging, true);

                // A version lower than the installed one must not be staged, even though the hash
                // still matches.
                File.WriteAllText(Path.Combine(served, "update_version.json"), "{\"version\":\"0.9.0.0\"}");
                await Service.UpdateHelper.checkUpdates();
                Assert.False(Directory.Exists(staging));
            }
            finally
            {
                server.Stop();
                // Restores the server URL setting, which every test shares.
                Config.ManageConfiguration.UpdateMainAppConfiguration("updateServerUrl", "https://updates.example/jalnotec/");
            }
        }

        [Fact]
        public async Task AdvisorGraphsPasswordReuseAndLeaksFromTheVaultSnapshot()
        {
            string dataFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ml-" + Guid.NewGuid().ToString("N"))).FullName;
            Directory.CreateDirectory(Path.Combine(dataFolder, "ML"));
            // Two entries share hash h1 and one of them is leaked, so the graph should report 3
            // entries, 1 reuse edge and 1 breached password.
            File.WriteAllText(Path.Combine(dataFolder, "ML", "passwordmanager_snapshot.json"),
                "[{\"url\":\"a.example\",\"password_hash\":\"h1\",\"breach_status\":\"clean\"}," +
                "{\"url\":\"b.example\",\"password_hash\":\"h1\",\"breach_status\":\"leaked\"}," +
                "{\"url\":\"c.example\",\"password_hash\":\"h2\",\"breach_status\":\"clean\"}]");
            var sample = new MLAdvisorEngine.SpeedTestSample { TimestampUtc = DateTime.UtcNow, PingMs = 20 };
            // The speed test provider returns a fixed 20 ms sample instead of measuring.
            using (var engine = new MLAdvisorEngine(dataFolder) { SpeedTestProviderAsync = ct => Task.FromResult(sample) })
                await engine.StartBootSnapshotAsync();

            var graph = JObject.Parse(File.ReadAllText(Path.Combine(dataFolder, "ML", "password_risk_graph.json")));
            Assert.Equal(3, (int)graph["summary"]["totalEntries"]);
            Assert.Equal(1, (int)graph["summary"]["reuseEdges"]);
            Assert.Equal(1, (int)graph["summary"]["breachedPasswords"]);
            // The risk score of the second node in the graph is pinned at 30.
            Assert.Equal(30, (int)graph["graph"]["nodes"][1]["riskScore"]);
        }

        [Fact]
        public async Task AdvisorCountsEachLoginOnceMatchesExploitsByNameAndRanksOnlyMeasuredWindows()
        {
            string dataFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ml-" + Guid.NewGuid().ToString("N"))).FullName;
            Directory.CreateDirectory(Path.Combine(dataFolder, "ML", "cache"));
            // The exploit cache names vendor Acme and product Router, and these must not match an
            // update named Tool.
            File.WriteAllText(Path.Combine(dataFolder, "ML", "cache", "kev_cache.json"), "[{\"Vendor\":\"Acme\",\"Product\":\"Router\"}]");
            File.WriteAllText(Path.Combine(dataFolder, "useraccountsecurity.json"),
                "[{\"Username\":\"alice\",\"TimestampUtc\":\"2026-01-01T08:00:00Z\",\"EventType\":\"Successful Login\"}," +
                "{\"Username\":\"alice\",\"TimestampUtc\":\"2026-01-02T08:00:00Z\",\"EventType\":\"Successful Login\"}]");
            var sample = new MLAdvisorEngine.SpeedTestSample { TimestampUtc = DateTime.UtcNow, PingMs = 20 };
            // The candidate has a null Id and the same current and available version.
            var updates = new[] { new MLAdvisorEngine.SoftwareUpdateCandidate { Name = "Tool", Id = null, CurrentVersion = "1.0", AvailableVersion = "1.0" } };
            using (var engine = new MLAdvisorEngine(dataFolder) { SpeedTestProviderAsync = ct => Task.FromResult(sample), UpdatesProviderAsync = ct => Task.FromResult<System.Collections.Generic.IReadOnlyList<MLAdvisorEngine.SoftwareUpdateCandidate>>(updates) })
            {
                await engine.StartBootSnapshotAsync();
                // The snapshot runs twice over the same two logins, yet alice must still total 2
                // rather than 4, so logins already seen are not counted again.
                await engine.StartBootSnapshotAsync();
            }

            var history = JObject.Parse(File.ReadAllText(Path.Combine(dataFolder, "ML", "state", "login_behavior_history.json")));
            Assert.Equal(2, (int)history["users"]["alice"]["total"]);
            var update = JObject.Parse(File.ReadAllText(Path.Combine(dataFolder, "ML", "update_risk_prioritization.json")))["prioritizedUpdates"][0];
            Assert.NotEqual("known_exploited", (string)update["exploitLikelihood"]);
            var profile = JObject.Parse(File.ReadAllText(Path.Combine(dataFolder, "ML", "network_quality_classification.json")))["timeOfDayCongestionProfile"];
            // Single also checks that exactly one window has samples. Best and worst must both be
            // that window, so windows without samples are left out of the ranking.
            string measured = (string)profile["windows"].Single(w => (int)w["samples"] > 0)["window"];
            Assert.Equal(measured, (string)profile["bestWindow"]);
            Assert.Equal(measured, (string)profile["worstWindow"]);
        }
    }
}
