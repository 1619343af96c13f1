/*
 * Checks the remote-support code lookup and the support chat through MainCallBackObject. The first
 * test serves a one-session list from a local server on port 4484, points the sessionUrl setting
 * at it, and puts the setting back afterwards. The second test gives the static cefMain a fresh
 * ChromiumWebBrowser and reads the scripts it was sent from the file named by CEF_STUB_OUTPUT.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using CefSharp.WinForms;
using JalnoTec.Classes;
using Xunit;

namespace Security.Tests
{
    /// <summary>Remote support and the support chat, called as the page calls MainCallback.</summary>
    [Collection("Session")]
    public class SupportTests
    {
        private readonly MainCallBackObject app = new MainCallBackObject(null);

        [Fact]
        public async Task RemoteSupportLooksTheCodeUpBeforeLaunchingTheClient()
        {
            string sessions = Path.GetTempFileName();
            // The list holds one session whose Code is 123456, with one active connection, so only
            // that code is found.
            File.WriteAllText(sessions, "[{\"SessionID\":\"s-1\",\"Code\":\"123456\",\"ActiveConnections\":[{\"ProcessType\":1,\"ParticipantName\":\"Tech1\"}]}]");
            var relay = ApiServer.SessionServer.Start(4484, sessions);
            Config.ManageConfiguration.UpdateMainAppConfiguration("sessionUrl", "http://127.0.0.1:4484/GetLiveData");
            try
            {
                // 1 comes back for a code the list lacks, and 2 for a known one.
                Assert.Equal(1, await app.startScreenConnect("000000"));
                // The code is known, so the remote agent is launched; it is Windows' and not here.
                Assert.Equal(2, await app.startScreenConnect("123456"));
            }
            finally
            {
                relay.Stop();
                Config.ManageConfiguration.UpdateMainAppConfiguration("sessionUrl", "https://help.remote-desk.example/Services/PageService.ashx/GetLiveData?");
            }
        }

        [Fact]
        public async Task ChatIsLoadedWithThisDevicesChatUser()
        {
            string output = Path.GetTempFileName();
            Environment.SetEnvironmentVariable("CEF_STUB_OUTPUT", output);
            // Turned off before the control is built, so it does not install the WinForms context,
            // whose posted work nothing would run here.
            System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = false;
            CefSettingsCallbacks.cefMain = new ChromiumWebBrowser("about:blank");
            try
            {
                SupportChatHelper.CustomerlyUserData.user_id = "chat-user-1";
                await app.resetCustomerly();
                await app.openAgentChat();
                // The scripts the browser ran are read from this file; the user id set above must
                // appear in them.
                string scripts = File.ReadAllText(output);
                Assert.Contains("var app_id = 'CUSTOMERLY_APP_ID'", scripts);
                Assert.Contains("var user_id = 'chat-user-1'", scripts);
                Assert.Contains("LoadCustomerly(true);", scripts);
                Assert.Contains("customerly.open();", scripts);
            }
            finally
            {
                Environment.SetEnvironmentVariable("CEF_STUB_OUTPUT", null);
            }
        }
    }
}
