/*
 * Global debug switches and server base addresses: fixed local, development and production
 * addresses for a web interface and its API, each group with an empty active slot that other code
 * fills.
 */
namespace datalib {
    public static class Env {
        public static bool debugConsole { get; set; } = false;
        public static bool checkValidation { get; set; } = false;


        //WebUI and API URLs
        public static string LocalWebUIUrl { get; set; } = "https://jalnotec.local:4443/";
        public static string MainDevWebUIUrl { get; set; } = "https://igdev.eldavio.example/";
        public static string ProdWebUIUrl { get; set; } = "https://igapp.valnelin.example/";
        /// <summary>
        /// Starts empty and nothing here picks one of the three addresses above, so it must be
        /// assigned before any URL is built on it.
        /// </summary>
        public static string ActiveWebUIUrl { get; set; } = "";

        //API URLs end with /app
        public static string LocalApiUrl { get; set; } = "https://jalnotec.local:4444/app";
        public static string MainDevAPIUrl { get; set; } = "https://igdev.eldavio.example:444/app";
        public static string ProdAPIUrl { get; set; } = "https://igapp.valnelin.example:444/app";
        public static string ActiveAPIUrl { get; set; } = "";

        public static readonly bool makeTopMost = false;
    }
}
