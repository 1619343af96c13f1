namespace JalnoTec.Classes
{
    /// <summary>The support chat's (Customerly) app and user.</summary>
    public static class SupportChatHelper
    {
        /// <summary>The chat app IDs of the support desks.</summary>
        public static class CustomerlyAppIDs
        {
            public const string atc_prod = "CUSTOMERLY_APP_ID";
            public const string live247 = "CUSTOMERLY_247_APP_ID";
        }

        /// <summary>The app the chat opens with.</summary>
        public static class CustomerlyID
        {
            public static string AppId { get; private set; } = CustomerlyAppIDs.atc_prod;
            public static string SetAppId { set { AppId = value; } }
        }

        /// <summary>
        /// The chat user: user_id is this device's chat ID; email and name are what customerly.dat
        /// keeps.
        /// </summary>
        public class CustomerlyUserData
        {
            public static string user_id { get; set; } = "";
            public string email { get; set; }
            public string name { get; set; }
        }
    }
}
