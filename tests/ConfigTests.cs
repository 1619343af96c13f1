/*
 * Runs the Config tool in-process through reflection, feeds its console input from a string and
 * captures its output. Each test then checks the settings the tool wrote, through the libraries
 * that read them: the main app configuration, logmanager's config file, the two pipe servers and
 * the helper scripts. Key 123456 is the only key these tests use to get past the key check. Tests
 * that change shared settings put them back in finally blocks, and the "Console" collection keeps
 * them from running alongside other tests that redirect Console.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using PipeComunicator;
using Xunit;

namespace Security.Tests
{
    /// <summary>The Config tool's jobs, run through its Main as the exe runs it.</summary>
    [Collection("Console")]
    public class ConfigTests
    {
        /// <summary>
        /// Returns all the text Main wrote to the console. Each input line answers one prompt, so
        /// "2\n" answers exactly one menu question.
        /// </summary>
        internal static string RunConfig(string input, params string[] args)
        {
            // Main is non-public, so it can only be found with the NonPublic and Static binding
            // flags. An exception thrown by Main reaches the caller wrapped in a
            // TargetInvocationException.
            var main = Assembly.Load("Config").GetType("Config.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            var output = new StringWriter();
            TextWriter oldOut = Console.Out;
            TextReader oldIn = Console.In;
            Console.SetOut(output);
            Console.SetIn(new StringReader(input));
            // Restoring In and Out in finally keeps a failing run from leaving the process-wide
            // console redirected for later tests.
            try
            {
                main.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(oldOut);
                Console.SetIn(oldIn);
            }
            return output.ToString();
        }

        [Fact]
        public void WrongOrMissingKeyDoesNothing()
        {
            Assert.Contains("Invalid or missing key. Operation aborted.", RunConfig("", "/testing=1"));
            // A wrong key is refused in the same way as a missing key, and the setting stays
            // unchanged.
            Assert.Contains("Invalid or missing key. Operation aborted.", RunConfig("", "/key=654321", "/testing=1"));
            Assert.NotEqual("testing", Config.ManageConfiguration.GetMainAppConfiguration("updatesFrom"));
        }

        [Fact]
        public void TestingSwitchWritesWhatTheProgramsRead()
        {
            try
            {
                RunConfig("", "/key=123456", "/testing=1");
                Assert.True(CommonLib.CheckEnv.isTesting());
                RunConfig("", "/key=123456", "/testing=0");
                Assert.Equal("production", Config.ManageConfiguration.GetMainAppConfiguration("updatesFrom"));
                Assert.Contains("Invalid value for /testing", RunConfig("", "/key=123456", "/testing=2"));
            }
            finally
            {
                // Whatever the assertions do, updatesFrom is left at production for the other
                // tests.
                Config.ManageConfiguration.UpdateMainAppConfiguration("updatesFrom", "production");
            }
        }

        [Fact]
        public void EnvMenuRejectsOutOfRangeAndKeepsOnEmpty()
        {
            Assert.Contains("Invalid option. No changes made.", RunConfig("7\n", "/key=123456", "/env"));
            Assert.Contains("No changes made.", RunConfig("\n", "/key=123456", "/env"));
        }

        [Fact]
        public void LoggingSetsTheLevelLogmanagerReadsAndResetRestoresError()
        {
            // The logging level lives in the config file beside the logmanager assembly, and the
            // test reads it both as raw text and through GetConfig.
            string configFile = typeof(logmanager.Logfunctions).Assembly.Location + ".config";
            try
            {
                RunConfig("2\n", "/key=123456", "/logging=debug");
                Assert.Contains("key=\"Service_ErrorLevelLogging\" value=\"DEBUG\"", File.ReadAllText(configFile));
                Assert.Equal("DEBUG", logmanager.Logfunctions.GetConfig("Service_ErrorLevelLogging"));
                RunConfig("4\n", "/key=123456", "/logging");
                Assert.Equal("ERROR", logmanager.Logfunctions.GetConfig("Service_ErrorLevelLogging"));
                Assert.Contains("Invalid selection", RunConfig("9\n", "/key=123456", "/logging"));
            }
            finally
            {
                // Menu choice 4 resets the level to ERROR, so the default is restored even when an
                // assertion fails.
                RunConfig("4\n", "/key=123456", "/logging");
            }
        }
    
        [Fact]
        public void AnOversizedLogThatCannotRotateIsStillWritten()
        {
            string log = datalib.JalnoTecData.IGErrorLogFile;
            // 10 * 1024 * 1024 + 1 gives 10485761 characters, one past 10 MiB, so the next write
            // tries to rotate the log.
            File.WriteAllText(log, new string('x', 10 * 1024 * 1024 + 1));
            // A folder where the rotation would move the log makes every rotation fail.
            Directory.CreateDirectory(log + ".0");
            try
            {
                logmanager.Logfunctions.Log("ERROR", "after a failed rotation");
                Assert.EndsWith("after a failed rotation" + Environment.NewLine, File.ReadAllText(log));
            }
            finally
            {
                Directory.Delete(log + ".0");
                File.Delete(log);
            }
        }

        [Fact]
        public void PipeMessagesReachTheAppAndServicePipes()
        {
            using (var stop = new CancellationTokenSource())
            {
                // Both servers keep listening until the shared token is cancelled at the end of
                // the test.
                var app = PipeServer.StartServer("JalnoTecPipe", stop.Token, new logmanager.Logger());
                var service = PipeServer.StartServer("JalnoTecServicePipe", stop.Token, new logmanager.ServiceLogger());
                Assert.Contains("PIPE Server returned: test_received", RunConfig("", "/key=123456", "/pipe=test"));
                Assert.Contains("PIPE Server returned: unknown_command", RunConfig("", "/key=123456", "/servicepipe=nothing"));
                stop.Cancel();
            }
        }

        [Fact]
        public void FixRunsTheChosenHelperScriptWithPowerShell()
        {
            string output = RunConfig("1\n", "/key=123456", "/fix");
            Assert.Contains("reSyncTime.ps1", output);
            Assert.Contains("repairPerfCounters.ps1", output);
            Assert.Contains("Running script: ", output);
            // The Windows tools the scripts call are not on this machine, so PowerShell reports them.
            Assert.Contains("not recognized", output);
            // Choice 0 is not one of the script options on the menu.
            Assert.Contains("Invalid choice.", RunConfig("0\n", "/key=123456", "/fix"));
        }
    }
}
