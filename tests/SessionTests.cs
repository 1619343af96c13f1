/*
 * Exercises the client's session code against a local HTTP server on port 4481, which is started
 * once and shared through the lazy Api field. The first test signs JWTs itself with HMAC-SHA256,
 * taking the key from the jwt_secret line of stubs.conf. It checks what
 * Validator.VerifySecureToken and LoginHelper make of good, wrongly signed, aged and data-less
 * tokens, and of an API URL that nothing answers on. The second test walks one new account through
 * MainCallBackObject in a fixed order: device registration, emailed code, registration, logins,
 * access and licence checks, password reset and logout.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using datalib;
using JalnoTec.Classes;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json.Linq;
using SessionManager;
using SessionManager.enums;
using Xunit;

namespace Security.Tests
{
    /// <summary>The account jobs of the client against the API stand-in on 127.0.0.1:4481.</summary>
    [Collection("Session")]
    public class SessionTests
    {
        /// <summary>
        /// The file sits next to the test binaries; the server gets it as its configuration, and
        /// Secret reads the signing key from it.
        /// </summary>
        private static readonly string Conf = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stubs.conf");

        /// <summary>
        /// Lazy's default thread-safe mode runs this factory at most once, on the first read of
        /// Value, and the server then stays up for the rest of the run. Its data file gets a new
        /// GUID name in the temp folder on each start, so accounts and codes from earlier runs are
        /// not there.
        /// </summary>
        internal static readonly Lazy<ApiServer.Server> Api = new Lazy<ApiServer.Server>(() =>
        {
            var server = new ApiServer.Server(4481, Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json"), Conf);
            server.Start();
            // The URL is set only here, after Start, so the client points at the server from the
            // first read of Api.Value; code that changes the URL later has to put it back itself.
            Env.ActiveAPIUrl = "http://127.0.0.1:4481/app";
            return server;
        });

        /// <summary>
        /// The file is read fresh on each use. First throws if no line starts with the prefix, and
        /// Substring(11) drops the 11 characters of "jwt_secret=", so "jwt_secret=abc" gives "abc".
        /// </summary>
        private static string Secret => File.ReadAllLines(Conf).First(l => l.StartsWith("jwt_secret=")).Substring(11);

        /// <summary>
        /// The token's age comes only from the timestamp claim passed in. The status claim is
        /// "success" unless another is given, and withData false leaves out the data claim.
        /// </summary>
        private static string Sign(string secret, long timestamp, string status = "success", bool withData = true)
        {
            // The data claim is last in the array, so Take(4) drops exactly it. Its value is JSON
            // text, which the good-token check later indexes as a nested object.
            var claims = new[] { new Claim("status", status), new Claim("message", "Logged In"), new Claim("code", "200"), new Claim("timestamp", timestamp.ToString()), new Claim("data", "{\"UserInfo\":{\"email\":\"a@b.example\"}}") }
                .Take(withData ? 5 : 4);
            // The key is the UTF-8 bytes of the secret string, so a 64-character ASCII string
            // gives a 512-bit key.
            var credentials = new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(secret)), SecurityAlgorithms.HmacSha256);
            return new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(claims: claims, signingCredentials: credentials));
        }

        [Fact]
        public async Task SignedRepliesAreCheckedWithTheSecretAndTheirAge()
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // With the right secret each claim comes back under its own name. The data claim,
            // signed as JSON text, comes back as an object that can be indexed.
            var good = JObject.Parse(await Validator.VerifySecureToken(Sign(Secret, now)));
            Assert.Equal("success", (string)good["status"]);
            Assert.Equal(200, (int)good["code"]);
            Assert.Equal(now, (long)good["timestamp"]);
            Assert.Equal("a@b.example", (string)good["data"]["UserInfo"]["email"]);

            // The same claims signed with a different 64-character key must give an error reply
            // with code 401.
            var forged = JObject.Parse(await Validator.VerifySecureToken(Sign(new string('x', 64), now)));
            Assert.Equal("error", (string)forged["status"]);
            Assert.Equal(401, (int)forged["code"]);

            // This token is signed 600 seconds in the past. Its verify reply is passed through
            // LoginHelper.loginLogic, and code 9001 is checked on what that call returns rather
            // than on the verify reply itself.
            var stale = await Validator.VerifySecureToken(Sign(Secret, now - 600));
            Assert.Equal(9001, (int)JObject.Parse(await LoginHelper.loginLogic(stale, "a@b.example", "", "en"))["code"]);

            // A signed error reply without data stays an error.
            Assert.Equal("error", (string)JObject.Parse(await Validator.VerifySecureToken(Sign(Secret, now, "error", false)))["status"]);

            // A server that does not answer gives an error reply.
            string apiUrl = Env.ActiveAPIUrl;
            // Loopback port 9 is expected to have no listener; LoginUser must then return an error
            // reply with code 8000 rather than throw.
            Env.ActiveAPIUrl = "http://127.0.0.1:9/app";
            try
            {
                var login = JObject.Parse(await LoginHelper.LoginUser("a@b.example", "Passw0rdX", "en"));
                Assert.Equal("error", (string)login["status"]);
                Assert.Equal(8000, (int)login["code"]);
            }
            finally
            {
                // Restored in finally so later tests in the collection still reach the server when
                // an assertion above fails.
                Env.ActiveAPIUrl = apiUrl;
            }
        }

        [Fact]
        public async Task AccountJobsRunAgainstTheServer()
        {
            var api = Api.Value;
            var app = new MainCallBackObject(null);
            string email = "user" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@test.example";

            // First start: the device is registered and gets an ID, kept in the registry when
            // Device.conf cannot be written.
            string deviceConf = Path.Combine(JalnoTecData.IGCommonDataFolder, "Device.conf");
            // Deleting Device.conf and making a directory of that name means the file cannot be
            // written. File.Delete does not throw when the file is absent.
            File.Delete(deviceConf);
            Directory.CreateDirectory(deviceConf);
            try
            {
                var device = JObject.Parse(await RegisterHelper.registerDevice("00000000-0000-0000-0000-000000000000"));
                Assert.Equal("success", (string)device["status"]);
                Assert.Equal(User.UserDeviceLicenceInfo.DeviceID, (string)device["data"]["CurrentDeviceInfo"]["device_id"]);
                Assert.Equal(User.UserDeviceLicenceInfo.DeviceID, registrylib.Regfunctions.GetRegistryValue(Microsoft.Win32.RegistryHive.CurrentUser, "SOFTWARE\\ValneLin JalnoTec", "DeviceID", Microsoft.Win32.RegistryView.Registry64));
            }
            finally
            {
                // Directory.Delete without recursion needs the folder to be empty; removing it
                // lets Device.conf be written again.
                Directory.Delete(deviceConf);
            }

            // sendCode makes the server store a code under the email in api.Data.codes, which the
            // test reads to finish registration. The reset request further down stores a new code
            // under the same key.
            await app.sendCode(email, "email");
            var registered = JObject.Parse(await app.register("Test User", email, "", "Passw0rdX", "DK", "2000-01-01", api.Data.codes[email]));
            Assert.Equal("success", (string)registered["status"]);
            Assert.True(await app.isRegistered());

            Assert.Equal(401, (int)JObject.Parse(await app.login(email, "Wrong1234"))["code"]);
            Assert.Equal("No credentials passed", (string)JObject.Parse(await app.login(email, null))["error"]);

            // Only the right password logs in. The checks that follow read the state that login
            // left: FREE access, not expired, and the client from Custom.Data.Client.
            var user = JObject.Parse(await app.login(email, "Passw0rdX"));
            Assert.True((bool)user["isLoggedIn"]);
            Assert.Equal("Test User", (string)user["name"]);
            Assert.True(await app.checkLogin());
            Assert.Equal("FREE", await app.checkAccess());
            Assert.False(await app.checkExpired());
            Assert.Equal(Custom.Data.Client, await app.checkClient());

            // The licence server refuses every key; access stays FREE and the premium gates hold.
            Assert.Equal("error", (string)JObject.Parse(await app.addLicence("ABCD-EFGH-IJKL", email))["status"]);
            Assert.Equal("FREE", await app.checkAccess());
            // While access is FREE, the premium calls give empty strings or false, yet promoCheck
            // and the ping still succeed.
            Assert.Equal("", await app.getStartupData());
            Assert.Equal("", await app.chatSecureToken());
            Assert.False(await ChatHelper.AILimit());
            Assert.Equal("success", (string)JObject.Parse(await app.promoCheck())["status"]);
            Assert.Equal("pong", (string)JObject.Parse(await Pinger.SendPing(true))["message"]);

            await app.sendCode(email, "reset");
            // resetPassword gets only the new password, so it runs straight after a verify call
            // made with the latest reset code.
            Assert.Equal("success", (string)JObject.Parse(await app.verify(email, "", api.Data.codes[email], "reset"))["status"]);
            Assert.Equal("success", (string)JObject.Parse(await app.resetPassword("NewPassw0rd"))["status"]);

            // After logOut the old password gets 401 and the new one logs in; resetUserInfo then
            // leaves access at FREE.
            await app.logOut();
            Assert.False(await app.checkLogin());
            Assert.Equal(401, (int)JObject.Parse(await app.login(email, "Passw0rdX"))["code"]);
            Assert.True((bool)JObject.Parse(await app.login(email, "NewPassw0rd"))["isLoggedIn"]);
            await app.resetUserInfo();
            Assert.Equal("FREE", await app.checkAccess());
        }
    }
}
