/*
 * Drives the client's callback object the way the page does: one test saves two settings strings
 * and checks that each is read back and applied to the startup registry entry and the popup
 * switch, and the other toggles the remember-me flags and stores credentials. Both tests share one
 * instance and the "Session" collection, so xUnit runs them one at a time alongside ServiceTests.
 */
using System.Threading.Tasks;
using JalnoTec.Classes;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests
{
    /// <summary>The client's settings and remember-me jobs, called as the page calls MainCallback.</summary>
    [Collection("Session")]
    public class ClientTests
    {
        private readonly MainCallBackObject app = new MainCallBackObject(null);

        [Fact]
        public async Task SettingsRoundTripKeepsTheLanguageAndAppliesTheSwitches()
        {
            System.IO.Directory.CreateDirectory(datalib.JalnoTecData.IGDataFolder);
            // Saving with startup set to true has to create the startup entry and make
            // loadingError start with the saved language.
            await app.saveSettings("{\"startup\":true,\"disablesound\":false,\"disablenotifications\":false,\"disablepopups\":true,\"LanguageCode\":\"de\"}");
            Assert.Equal("de", (string)JObject.Parse(await app.readSettings())["LanguageCode"]);
            Assert.StartsWith("de::", await app.loadingError());
            Assert.True(await app.popupsDisabled());
            Assert.True(registrylib.Startup.Exists());

            // The second save turns both switches off again, which shows that saving also removes
            // what an earlier save added.
            await app.saveSettings("{\"startup\":false,\"disablesound\":false,\"disablenotifications\":false,\"disablepopups\":false,\"LanguageCode\":\"en\"}");
            Assert.False(registrylib.Startup.Exists());
            Assert.False(await app.popupsDisabled());
        }

        [Fact]
        public void RememberedCredentialsAreStoredEncryptedAndReadBack()
        {
            app.setRememberMe(false);
            Assert.False(app.checkRememberMe());
            app.setRememberMe(true);
            Assert.True(app.checkRememberMe());
            app.setStoreCreds(false);
            Assert.False(app.checkStoreCreds());

            app.saveCreds("someone@test.example", "S3cret!pw");
            Assert.Equal("someone@test.example", app.getStoredUsername());
            Assert.Equal("S3cret!pw", app.getStoredPassword());
            // The registry value has to differ from the plain password, while the getter still
            // returns the plain password.
            string stored = registrylib.Regfunctions.GetRegistryValue(RegistryHive.CurrentUser, "SOFTWARE\\ValneLin JalnoTec", "password");
            Assert.NotEqual("S3cret!pw", stored);
        }
    }
}
