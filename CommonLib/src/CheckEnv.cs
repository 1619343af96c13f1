using System;
using datalib;

namespace CommonLib
{
    public static class CheckEnv
    {
        /// <summary>
        /// Sets the active web UI and API addresses from IG_ACTIVEWEBAPI (set by Config /env):
        /// "dev" and "local" (whose addresses the settings may give) choose those servers and return 1, the debug console's cue; anything
        /// else keeps the production addresses and returns 0.
        /// </summary>
        public static int checkEnvironment()
        {
            switch (Environment.GetEnvironmentVariable("IG_ACTIVEWEBAPI")?.ToLower())
            {
                case "dev":
                    Env.ActiveWebUIUrl = Env.MainDevWebUIUrl;
                    Env.ActiveAPIUrl = Env.MainDevAPIUrl;
                    return 1;
                case "local":
                    Env.ActiveWebUIUrl = Config.GetEnvironment.GetSetting("localWebUIUrl", Env.LocalWebUIUrl);
                    Env.ActiveAPIUrl = Config.GetEnvironment.GetSetting("localApiUrl", Env.LocalApiUrl);
                    return 1;
                default:
                    Env.ActiveWebUIUrl = Env.ProdWebUIUrl;
                    Env.ActiveAPIUrl = Env.ProdAPIUrl;
                    return 0;
            }
        }

        /// <summary>
        /// True when Config /testing=1 set the main app's updatesFrom to "testing".
        /// </summary>
        public static bool isTesting()
        {
            return Config.ManageConfiguration.GetMainAppConfiguration("updatesFrom") == "testing";
        }
    }
}
