// Stand-in for the product's API server (sign-in, accounts, devices, licences), which can't be
// had: it serves POST /app/{register,verify,login,mydevice,ping,promo,chat} on 127.0.0.1 with the
// form fields the client sends. It keeps accounts, devices and issued codes in a JSON store,
// prints each verification code it issues, and signs its replies as JWTs (HS256) with the claims
// status, message, code, data and timestamp. The api key and JWT secret come from stubs.conf, as
// the newmemory.dll stand-in reads them. As the licence server it refuses every licence key and
// gives every device FREE access.
// Usage: ApiServer.exe [port] [store.json]   (default 4444 and api-store.json beside it);
// ApiServer.exe updates|leaks|sessions ... run the update, leaked-password and remote-support
// session stand-ins.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ApiServer
{
    public class Account
    {
        public string email, name, password, telephone, birthdate, country, chat_id, date_registered;
        public bool verified;
        public List<string> devices = new List<string>();
        public int ai_usage;
    }

    public class Store
    {
        public Dictionary<string, Account> accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, JObject> devices = new Dictionary<string, JObject>();
        public Dictionary<string, string> codes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    public class Server
    {
        public const int AiLimit = 20;
        private readonly string _storePath, _apiKey, _secret;
        private readonly int _port;
        private readonly object _lock = new object();
        private HttpListener _listener;
        public Store Data;

        public Server(int port, string storePath, string confPath)
        {
            _storePath = storePath;
            var conf = File.ReadAllLines(confPath).Select(l => l.Split(new[] { '=' }, 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]);
            _apiKey = conf["api_key"];
            _secret = conf["jwt_secret"];
            Data = File.Exists(storePath) ? JsonConvert.DeserializeObject<Store>(File.ReadAllText(storePath)) : new Store();
            _port = port;
        }

        public static void Main(string[] args)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            if (args.Length > 0 && args[0] == "updates")
            {
                UpdateServer.Start(args.Length > 1 ? int.Parse(args[1]) : 4445, args.Length > 2 ? args[2] : Environment.CurrentDirectory);
                Console.WriteLine("Update stand-in listening; Ctrl+C stops it.");
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
            if (args.Length > 0 && args[0] == "sessions")
            {
                SessionServer.Start(args.Length > 1 ? int.Parse(args[1]) : 4447, args.Length > 2 ? args[2] : Path.Combine(dir, "sessions.json"));
                Console.WriteLine("Remote-support session stand-in listening; Ctrl+C stops it.");
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
            if (args.Length > 0 && args[0] == "leaks")
            {
                RangeServer.Start(args.Length > 1 ? int.Parse(args[1]) : 4446, args.Length > 2 ? args[2] : Path.Combine(dir, "leaked.txt"));
                Console.WriteLine("Leaked-password range stand-in listening; Ctrl+C stops it.");
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
            var server = new Server(args.Length > 0 ? int.Parse(args[0]) : 4444, args.Length > 1 ? args[1] : Path.Combine(dir, "api-store.json"), Path.Combine(dir, "stubs.conf"));
            server.Start();
            Console.WriteLine("API stand-in listening; Ctrl+C stops it.");
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }

        public void Start()
        {
            _listener = Listener.Serve($"http://127.0.0.1:{_port}/app/", request =>
            {
                string body, reply;
                using (var reader = new StreamReader(request.InputStream))
                    body = reader.ReadToEnd();
                lock (_lock)
                {
                    try
                    {
                        reply = Handle(request.Url.AbsolutePath.Split('/').Last(), HttpUtility.ParseQueryString(body));
                        File.WriteAllText(_storePath, JsonConvert.SerializeObject(Data, Formatting.Indented));
                    }
                    catch (Exception ex)
                    {
                        reply = Plain("error", ex.Message, 500);
                    }
                }
                return Encoding.UTF8.GetBytes(reply);
            });
        }

        public void Stop() => _listener.Stop();

        private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        /// <summary>A reply signed as the client's Validator expects it.</summary>
        public string Token(string status, string message, int code, object data = null)
        {
            var claims = new List<Claim>
            {
                new Claim("status", status), new Claim("message", message), new Claim("code", code.ToString()),
                new Claim("timestamp", Now.ToString()), new Claim("data", JsonConvert.SerializeObject(data))
            };
            var credentials = new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_secret)), SecurityAlgorithms.HmacSha256);
            string jwt = new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(claims: claims, signingCredentials: credentials));
            return JsonConvert.SerializeObject(new { token = jwt });
        }

        private static string Plain(string status, string message, int code, object data = null)
        {
            return JsonConvert.SerializeObject(new { status, message, code, timestamp = Now, data });
        }

        /// <summary>The PBKDF2 hash "iterations.salt.hash" the client makes of the SHA-256 password.</summary>
        private static bool PasswordMatches(string stored, string sha256Password)
        {
            var parts = (stored ?? "").Split('.');
            if (parts.Length != 3)
                return false;
            using (var pbkdf2 = new Rfc2898DeriveBytes(sha256Password ?? "", Convert.FromBase64String(parts[1]), int.Parse(parts[0]), HashAlgorithmName.SHA256))
                return Convert.ToBase64String(pbkdf2.GetBytes(32)) == parts[2];
        }

        private string IssueCode(string identifier)
        {
            string code = new Random().Next(100000, 1000000).ToString();
            Data.codes[identifier] = code;
            Console.WriteLine($"Verification code for {identifier}: {code}");
            return code;
        }

        private bool TakeCode(string identifier, string code)
        {
            if (identifier == null || !Data.codes.TryGetValue(identifier, out string issued) || issued != code)
                return false;
            Data.codes.Remove(identifier);
            return true;
        }

        private static JObject Licence(string key) => new JObject { ["licence_key"] = key, ["expiry"] = "2100-01-01", ["access"] = "FREE", ["status"] = "enabled", ["device_limit"] = "1" };

        public string Handle(string endpoint, NameValueCollection form)
        {
            if (form["api_key"] != _apiKey)
                return Token("error", "Invalid api key", 401);
            string email = form["email"];
            Data.accounts.TryGetValue(email ?? "", out Account account);
            switch (endpoint)
            {
                case "verify":
                    // Codes are kept by email; a reset's code is used up by the reset itself.
                    string identifier = form["identifier"];
                    if (form["code"] == "0")
                    {
                        IssueCode(email);
                        return Token("success", "Code sent", 200);
                    }
                    if (form["type"] == "reset" ? !Data.codes.TryGetValue(email ?? "", out string issued) || issued != form["code"] : !TakeCode(email, form["code"]))
                        return Token("error", "Invalid verification code", 401);
                    if (account != null && form["type"] == "device" && !account.devices.Contains(identifier))
                        account.devices.Add(identifier);
                    if (account != null && form["type"] != "device")
                        account.verified = true;
                    return Token("success", "Verified", 200);
                case "register":
                    if (form["patch"] == "1")
                    {
                        if (account == null || !TakeCode(email, form["code"]))
                            return Token("error", "Invalid verification code", 401);
                        account.password = form["password"];
                        return Token("success", "Password changed", 200);
                    }
                    if (account != null)
                        return Token("error", "Account already exists", 409);
                    account = new Account
                    {
                        email = email, name = form["name"], password = form["password"], telephone = form["telephone"], birthdate = form["birthdate"],
                        country = form["country"], chat_id = form["chatid"], date_registered = DateTime.UtcNow.ToString("yyyy-MM-dd")
                    };
                    account.verified = TakeCode(email, form["code"]);
                    if (!string.IsNullOrEmpty(form["device_id"]))
                        account.devices.Add(form["device_id"]);
                    Data.accounts[email] = account;
                    return Token("success", account.verified ? "Registered" : "Registered, verify your email", 201);
                case "login":
                    if (account == null)
                        return Token("error", "Account not found", 404);
                    if (!PasswordMatches(account.password, form["password"]))
                        return Token("error", "Wrong password", 401);
                    if (!account.verified)
                        return Token("error", "Email not verified", 423);
                    string device = form["device_id"];
                    if (string.IsNullOrEmpty(device) || !account.devices.Contains(device))
                        return Token("error", "New device, verification needed", 406);
                    if (Data.devices.TryGetValue(device, out JObject info))
                        info["email"] = email;
                    var devices = account.devices.Select(d => Data.devices.TryGetValue(d, out JObject i) ? i : new JObject { ["device_id"] = d }).ToArray();
                    return Token("success", "Logged In", 200, new
                    {
                        UserInfo = new { account.email, account.name, account.telephone, account.birthdate, account.country, account.date_registered, account.chat_id, banned = 0 },
                        CurrentDeviceInfo = devices.First(d => (string)d["device_id"] == device),
                        AllDeviceInfo = devices,
                        CurrentLicenceInfo = Licence("00000000-0000-0000-0000-000000000000"),
                        AllLicenceInfo = new JObject[0]
                    });
                case "mydevice":
                    if (form["action"] == "ACTIVATE")
                        return Plain("error", "Licence key not valid", 404);
                    string id = Guid.NewGuid().ToString();
                    var newDevice = new JObject
                    {
                        ["device_id"] = id, ["licence_key"] = form["licence_key"], ["registration_date"] = DateTime.UtcNow.ToString("yyyy-MM-dd"), ["blocked"] = "0",
                        ["computer_name"] = form["computer_name"], ["operating_system"] = form["operating_system"], ["antivirus"] = "", ["IP"] = "127.0.0.1", ["email"] = email
                    };
                    Data.devices[id] = newDevice;
                    return Token("success", "Device registered", 201, new { CurrentDeviceInfo = newDevice, CurrentLicenceInfo = Licence(form["licence_key"]) });
                case "ping":
                    if (!Data.devices.TryGetValue(form["device_id"] ?? "", out JObject pinged))
                        return Token("error", "Unknown device", 404);
                    pinged["last_seen"] = DateTime.UtcNow.ToString("o");
                    pinged["antivirus"] = form["antivirus"];
                    return Token("success", "pong", 200, new { CurrentLicenceInfo = Licence((string)pinged["licence_key"]) });
                case "promo":
                    return account == null ? Plain("error", "Account not found", 404) : Plain("success", "No promotion available", 200);
                case "chat":
                    if (account == null)
                        return Plain("error", "Chat is not available for this account", 403);
                    if (form["usesql"] != "True")
                        account.ai_usage++;
                    var ai = new { CurrentAIInfo = new { usage = account.ai_usage, limit = AiLimit } };
                    return account.ai_usage > AiLimit ? Plain("error", "AI limit reached", 429, ai) : Plain("success", "OK", 200, ai);
                default:
                    return Plain("error", "Not found", 404);
            }
        }
    }
}
