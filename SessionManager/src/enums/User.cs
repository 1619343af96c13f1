/*
 * Defines the shapes of server replies and the user state shared across the process.
 * ServerResponse and its Data, UserInfo, DeviceInfo, LicenceInfo and AIInfo types are filled by
 * JSON deserialization in VerifyHelper. UserStatus and UserDeviceLicenceInfo hold static
 * properties that any caller can read or overwrite, such as DeviceID, which VerifyHelper sends as
 * the request identifier.
 */
using CommonLib;

namespace SessionManager.enums
{
    public class User
    {
        public static class UserStatus
        {
            public static bool IsLoggedIn { get; set; } = false;
            public static bool Expired { get; set; } = false;
            public static string jwt { get; set; } = string.Empty;

            /// <summary>
            /// This is read from Custom.Data.Client once, when UserStatus is first initialized, so
            /// later changes to that value are not reflected here.
            /// </summary>
            public static string client { get; set; } = Custom.Data.Client;
        }
        /// <summary>
        /// Newtonsoft matches property names without regard to case by default, so the lowercase
        /// keys written by VerifySecureToken fill Status, Message and Code.
        /// </summary>
        public class ServerResponse
        {
            public string Status { get; set; }
            public string Message { get; set; }
            public Data Data { get; set; }
            public int Code { get; set; }
            public long timestamp { get; set; }
            public string hmac { get; set; }
        }

        public class Data
        {
            public UserInfo UserInfo { get; set; }
            /// <summary>
            /// The current entries are typed as object, so they hold whatever JSON shape the server
            /// sends, unlike the typed arrays beside them.
            /// </summary>
            public object CurrentDeviceInfo { get; set; }
            public DeviceInfo[] AllDeviceInfo { get; set; }
            public object CurrentLicenceInfo { get; set; }
            public LicenceInfo[] AllLicenceInfo { get; set; }
            public AIInfo CurrentAIInfo { get; set; }
        }
        public class AIInfo
        {
            public int usage { get; set; }
            public int limit { get; set; }
        }

        public class UserInfo
        {
            public string email { get; set; }
            public string name { get; set; }
            public string telephone { get; set; }
            public string birthdate { get; set; }
            public string country { get; set; }
            public string date_registered { get; set; }
            public string chat_id { get; set; }
            public int banned { get; set; }
        }

        /// <summary>
        /// Every device field, blocked included, is a string, so callers compare text rather than
        /// numbers or booleans.
        /// </summary>
        public class DeviceInfo
        {
            public string licence_key { get; set; }
            public string registration_date { get; set; }
            public string blocked { get; set; }
            public string computer_name { get; set; }
            public string operating_system { get; set; }
            public string device_id { get; set; }
            public string antivirus { get; set; }
            public string IP { get; set; }
        }

        public class LicenceInfo
        {
            public string licence_key { get; set; }
            public string expiry { get; set; }
            public string access { get; set; }
            public string status { get; set; }
            public string device_limit { get; set; }
        }

        /// <summary>
        /// These static properties are shared across the process. They stay null until set, and
        /// VerifyHelper reads DeviceID from here.
        /// </summary>
        public class UserDeviceLicenceInfo
        {
            public static string Email { get; set; }
            public static string Name { get; set; }
            public static string Phone { get; set; }
            public static string BirthDate { get; set; }
            public static string Country { get; set; }
            public static string UserDateRegistered { get; set; }
            public static string ChatID { get; set; }
            public static string LicenceKey { get; set; }
            public static string DeviceID { get; set; }
            public static string DeviceDateRegistered { get; set; }
            public static string ExpiryDate { get; set; }
            public static string LicenceStatus { get; set; }
            public static string Access { get; set; }
            public static string DeviceCount { get; set; }
            public static string AllDeviceInfo { get; set; }
            public static string LicenceCount { get; set; }
            public static string AllLicenceInfo { get; set; }
            public static string IP { get; set; }
        }
    }
}
