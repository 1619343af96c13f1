/*
 * Runs the client's system jobs through MainCallBackObject: listing and uninstalling software,
 * reading and applying package updates, the temp-file cleaner and its reports, scheduled scans and
 * startup entries. xUnit builds a new instance per test. So before each test the constructor sets
 * signed-in PRO access and puts a new browser in the static cefMain, and Dispose then sets the
 * user back to logged out with FREE access. Several tests change process-wide state such as the
 * registry, environment variables and the current folder, and restore it in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CefSharp.WinForms;
using JalnoTec.Classes;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using SessionManager.enums;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The client's system jobs, called as the page calls MainCallback. Premium jobs run behind the
    /// FREE gate: each test sets the signed-in access itself.
    /// </summary>
    [Collection("Session")]
    public class SystemJobsTests : IDisposable
    {
        private readonly MainCallBackObject app = new MainCallBackObject(null);
        /// <summary>
        /// Each test instance gets a fresh folder named by a GUID; Dispose does not delete it.
        /// </summary>
        private readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "jobs-" + Guid.NewGuid().ToString("N"))).FullName;

        public SystemJobsTests()
        {
            User.UserStatus.IsLoggedIn = true;
            User.UserStatus.Expired = false;
            User.UserDeviceLicenceInfo.Access = "PRO";
            // A control would install the WinForms context, whose posts no message loop runs here.
            System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = false;
            CefSettingsCallbacks.cefMain = new ChromiumWebBrowser("about:blank");
        }

        public void Dispose()
        {
            User.UserStatus.IsLoggedIn = false;
            User.UserDeviceLicenceInfo.Access = "FREE";
        }

        [Fact]
        public async Task PremiumJobsStayClosedForFreeAccess()
        {
            // Overrides the constructor's PRO access, so every premium call below must give an
            // empty string or false.
            User.UserDeviceLicenceInfo.Access = "FREE";
            Assert.Equal("", await app.checkAvailableSoftwareUpdates());
            Assert.Equal("", await app.getStartupData());
            Assert.False(await app.createNewSystemTask("everyday", "", "10:00", "quick", "0"));
            Assert.Equal("", await app.getPasswordManagerData());
        }

        [Fact]
        public async Task InstalledSoftwareIsListedAndUninstalledByItsCommand()
        {
            string marker = Path.Combine(root, "uninstalled");
            string script = Path.Combine(root, "uninstall.sh");
            File.WriteAllText(script, "#!/bin/sh\ntouch '" + marker + "'\n");
            // The test runs on a Unix shell, so the script is made executable before the registry
            // points at it.
            System.Diagnostics.Process.Start("chmod", "+x " + script).WaitForExit();
            // A GUID in the key name keeps runs apart; DeleteSubKeyTree with false in the finally
            // block does not throw if the key is already gone.
            string keyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\MadeUpApp-" + Guid.NewGuid().ToString("N");
            using (var key = Registry.CurrentUser.CreateSubKey(keyPath))
            {
                key.SetValue("DisplayName", "Made Up App");
                key.SetValue("DisplayVersion", "1.2.3");
                key.SetValue("Publisher", "Tests");
                key.SetValue("UninstallString", script);
                key.SetValue("SystemComponent", "0");
            }
            try
            {
                var programs = JArray.Parse(await app.getInstalledPrograms());
                // Single throws unless the listing holds exactly one entry with this name.
                var entry = programs.Single(p => (string)p["DisplayName"] == "Made Up App");
                Assert.Equal("1.2.3", (string)entry["DisplayVersion"]);
                // The marker is checked straight after the call, so uninstallSoftware must have
                // run the listed command to its end before returning "0".
                Assert.Equal("0", await app.uninstallSoftware((string)entry["UninstallString"]));
                Assert.True(File.Exists(marker));
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(keyPath, false);
            }
        }

        [Fact]
        public async Task SoftwareUpdatesAreReadFromWingetsTableAndUpgraded()
        {
            string source = Path.Combine(root, "winget-source");
            // Each row is name|id|current|latest. 7-Zip's two versions are equal, so only Git and
            // Notepad++ count as updates, in the table's order, and the " (1)" suffix stays part
            // of the latest version.
            File.WriteAllText(source, "Git|Git.Git|2.44.0|2.45.1\nNotepad++|Notepad++.Notepad++|8.6.2|8.6.5 (1)\n7-Zip|7zip.7zip|23.01|23.01\n");
            Environment.SetEnvironmentVariable("WINGET_STUB_SOURCE", source);
            Assert.True(await app.isWingetInstalled());

            var updates = JArray.Parse(await app.checkAvailableSoftwareUpdates());
            Assert.Equal(new[] { "Git", "Notepad++" }, updates.Select(u => (string)u["Name"]));
            Assert.Equal("Git.Git", (string)updates[0]["Id"]);
            Assert.Equal("2.44.0", (string)updates[0]["CurrentVersion"]);
            Assert.Equal("2.45.1", (string)updates[0]["LatestVersion"]);
            Assert.Equal("Notepad++.Notepad++", (string)updates[1]["Id"]);
            Assert.Equal("8.6.5 (1)", (string)updates[1]["LatestVersion"]);

            // Upgrading changes what the next check reads: after Git's upgrade only Notepad++ is
            // left, and upgradeAll clears that too.
            await app.upgradePackage("Git.Git", "Git");
            Assert.Equal(new[] { "Notepad++" }, JArray.Parse(await app.checkAvailableSoftwareUpdates()).Select(u => (string)u["Name"]));
            await app.upgradeAll();
            Assert.DoesNotContain("Notepad++", await app.checkAvailableSoftwareUpdates());

            string path = Environment.GetEnvironmentVariable("PATH");
            // A PATH holding only the test folder leaves winget unable to start, which must read
            // as not installed; the old PATH comes back in finally.
            Environment.SetEnvironmentVariable("PATH", root);
            try
            {
                Assert.False(await app.isWingetInstalled(), "winget that cannot be started is not installed");
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public async Task CleanerScansReportsAndCleansTheFilesItFound()
        {
            // Mono has no Windows folder, so the Windows temp folders are looked for below the
            // current one.
            string temp = Directory.CreateDirectory(Path.Combine(root, "Temp")).FullName;
            File.WriteAllText(Path.Combine(temp, "a.tmp"), new string('x', 4096));
            File.WriteAllText(Path.Combine(temp, "b.log"), "log");
            string oldDirectory = Environment.CurrentDirectory;
            // The cast relies on the constructor having put a ChromiumWebBrowser in cefMain. The
            // page result set here is what the scan report later gives as scantime.
            var browser = (ChromiumWebBrowser)CefSettingsCallbacks.cefMain;
            browser.SetPageResult("stopSystemScan()", "00:00:02");
            string heard = Path.Combine(root, "page.out");
            Environment.SetEnvironmentVariable("CEF_STUB_OUTPUT", heard);
            // The scanner looks for the Temp folder below the current directory, so the current
            // directory must be the test folder while the scan runs.
            Environment.CurrentDirectory = root;
            try
            {
                // The page's call starts the scan and returns; the log holds the totals at its end.
                datalib.InitializedForms.lastSystemScanLog = "";
                await app.setSystemScannerCategories(new[] { "windows-temp" });
                // The scan goes on after the call returns. This loop polls every 100 ms, at most
                // 100 times (about 10 seconds), until scanFinished() shows up in the output file,
                // then waits 300 ms more for late writes.
                for (int wait = 0; wait < 100 && !(File.Exists(heard) && File.ReadAllText(heard).Contains("scanFinished()")); wait++)
                    await Task.Delay(100);
                await Task.Delay(300);
                Assert.DoesNotContain("scanCancelled()", File.ReadAllText(heard));
            }
            finally
            {
                Environment.CurrentDirectory = oldDirectory;
                Environment.SetEnvironmentVariable("CEF_STUB_OUTPUT", null);
            }

            // Two files were made, one of 4096 bytes and one of 3, so the report lists two items
            // in the windows-temp category.
            var report = JObject.Parse(await app.loadSystemScan());
            Assert.Equal(2, (int)report["itemsFound"]);
            Assert.Equal("00:00:02", (string)report["scantime"]);
            var files = report["scanResult"].Single(c => (string)c["category"] == "windows-temp")["folder"][0]["files"].Select(f => (string)f["path"]).ToList();
            Assert.Equal(2, files.Count);

            foreach (var file in files)
                Assert.True(await app.cleanFile(file));
            // No path the scan found is left, and cleaning a path a second time returns false.
            Assert.DoesNotContain(files, File.Exists);
            Assert.False(await app.cleanFile(files[0]), "a file already gone is not cleaned again");

            string logFile = (string)report["logFile"];
            // The first count passed, 2, is what the report headers give back as itemsCleaned.
            await app.updateLogFile(logFile, 2, 0, 0, 4, "[{\"path\":\"" + files[0] + "\",\"status\":\"cleaned\"}]");
            var headers = JObject.Parse(await app.loadSystemScanReportHeaders(logFile));
            Assert.Equal(2, (int)headers["itemsCleaned"]);
            Assert.True(await app.deleteSystemScanReport(logFile));
            Assert.False(File.Exists(logFile));
        }

        [Fact]
        public async Task ScheduledScansAreLimitedToFiveWithoutRepeats()
        {
            // The tasks file is removed so the count of tasks starts from zero.
            string tasks = Path.Combine(datalib.JalnoTecData.IGDataFolder, "SystemScans", "Tasks", "tasks.json");
            if (File.Exists(tasks))
                File.Delete(tasks);
            Assert.True(await app.createNewSystemTask("everyday", "", "10:00", "quick", "0"));
            // A second daily task at the same time is refused even with other options, while the
            // weekly Monday task at 10:00 is accepted. With the hours 11 to 13 that makes five
            // tasks, and a sixth is refused.
            Assert.False(await app.createNewSystemTask("everyday", "", "10:00", "full", "1"), "same day and time");
            Assert.True(await app.createNewSystemTask("everyweek", "monday", "10:00", "quick", "0"));
            for (int hour = 11; hour < 14; hour++)
                Assert.True(await app.createNewSystemTask("everyday", "", hour + ":00", "quick", "0"));
            Assert.False(await app.isAllowedNewSystemTask());
            Assert.False(await app.createNewSystemTask("everyday", "", "15:00", "quick", "0"));

            // Ids are passed as strings, and deleting id 2 a second time fails. Freeing one place
            // leaves four tasks and allows a new one again.
            Assert.True(await app.deleteSystemTask("2"));
            Assert.False(await app.deleteSystemTask("2"));
            Assert.True(await app.isAllowedNewSystemTask());
            Assert.Equal(4, JArray.Parse(await app.loadAllSystemScanTasks()).Count);

            // A one-time task and a daily one due in the same pass: the one-time task runs once.
            File.WriteAllText(tasks, "[{\"Id\":1,\"SystemscanTaskFrecuency\":\"once\",\"SystemscanTaskOnday\":\"" + DateTime.Today.ToString("yyyy-MM-dd") + "\",\"SystemscanTaskTime\":\"00:00\"}," +
                "{\"Id\":2,\"SystemscanTaskFrecuency\":\"everyday\",\"SystemscanTaskTime\":\"00:00\"}]");
            // Both tasks are due at 00:00 today. After one pass only the daily task, Id 2, is left
            // in the file, so the one-time task is removed once it has run.
            await LocalTaskScheduler.performSystemCleanerTasks();
            Assert.Equal(new[] { 2 }, JArray.Parse(File.ReadAllText(tasks)).Select(t => (int)t["Id"]));
        }

        [Fact]
        public async Task StartupEntriesAreListedAndSwitched()
        {
            // A random suffix keeps this Run value apart from real entries and from earlier runs.
            string name = "MadeUpStartup" + Guid.NewGuid().ToString("N").Substring(0, 6);
            using (var run = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"))
                run.SetValue(name, "/usr/bin/true --tray");
            // Picks the single item for this value name in the 64-bit view.
            JObject Entry(JArray items) => (JObject)items.Single(i => (string)i["regName"] == name && (string)i["regView"] == "Registry64");

            var entry = Entry(JArray.Parse(await app.getStartupData()));
            Assert.True((bool)entry["enabled"]);
            // Disabling with false keeps the value in the listing, now with enabled false.
            Assert.Contains("success", await app.setRegistryEntry(name, (string)entry["regHive"], (string)entry["regPath"], (string)entry["origValue"], "Registry64", false));
            Assert.False((bool)Entry(JArray.Parse(await app.getStartupData()))["enabled"]);

            // With the Run value deleted by hand, enabling with the old command recreates it. The
            // listing then shows it as enabled with the same origValue.
            using (var run = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true))
                run.DeleteValue(name);
            Assert.Contains("success", await app.setRegistryEntry(name, "CurrentUser", (string)entry["regPath"], "/usr/bin/true --tray", "Registry64", true));
            entry = Entry(JArray.Parse(await app.getStartupData()));
            Assert.True((bool)entry["enabled"]);
            Assert.Equal("/usr/bin/true --tray", (string)entry["origValue"]);
        }
    }
}
