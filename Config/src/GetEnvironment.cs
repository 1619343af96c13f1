namespace Config
{
    /// <summary>
    /// Provides methods to retrieve various environment configurations for the application.
    /// </summary>
    public static class GetEnvironment
    {
        /// <summary>
        /// Retrieves the frequency interval for update checks.
        /// </summary>
        /// <returns>The update check frequency as an integer.</returns>
        public static int GetUpdateCheckFrequency()
        {
            // GetMainAppConfiguration yields null for a missing key and "" when the file can't be
            // read. TryParse fails on both, so 180 is used. Parsed values, even zero or negative,
            // are returned unchanged.
            var freq = ManageConfiguration.GetMainAppConfiguration("updateCheckFrequency");
            if (int.TryParse(freq, out int updateCheckFrequency))
                return updateCheckFrequency;
            else
                return 180;
        }
        /// <summary>
        /// Retrieves the frequency interval for checking task overrides.
        /// </summary>
        /// <returns>The override task check frequency as an integer.</returns>
        public static int overrideTaskCheckFrequency()
        {
            // Unlike the other readers, a missing or non-numeric value gives 0 here.
            var freq = ManageConfiguration.GetMainAppConfiguration("overrideTaskCheckFrequency");
            if (int.TryParse(freq, out int overrideFrequency))
                return overrideFrequency;
            else
                return 0;
        }
        /// <summary>
        /// Retrieves the configured number of ScreenConnect checks.
        /// </summary>
        /// <returns>The number of checks as an integer.</returns>
        public static int ScreenConnectChecks()
        {
            var freq = ManageConfiguration.GetMainAppConfiguration("screenConnectChecks");
            if (int.TryParse(freq, out int checks))
                return checks;
            else
                return 30;
        }
        /// <summary>
        /// Retrieves the frequency interval for pinging the server.
        /// </summary>
        /// <returns>The ping server frequency as an integer.</returns>
        public static int PingServerFrequency()
        {
            var freq = ManageConfiguration.GetMainAppConfiguration("pingServerFrequency");
            if (int.TryParse(freq, out int pingServerFrequency))
                return pingServerFrequency;
            else
                return 1;
        }

        /// <summary>
        /// Returns the pingAppFrequency setting, or 1 when it is missing, unreadable or not an
        /// integer; e.g. "1.5" gives 1.
        /// </summary>
        public static int PingAppFrequency()
        {
            var freq = ManageConfiguration.GetMainAppConfiguration("pingAppFrequency");
            if (int.TryParse(freq, out int pingAppFrequency))
                return pingAppFrequency;
            else
                return 1;
        }
        /// <summary>
        /// Retrieves the configured client value.
        /// </summary>
        /// <returns>The client value as a string.</returns>
        public static string ConfiguredClient() => ManageConfiguration.GetMainAppConfiguration("client");

        /// <summary>
        /// The value a setting gives, e.g. the address of a server on this machine, or the
        /// built-in one when the setting is missing or empty.
        /// </summary>
        public static string GetSetting(string key, string builtIn)
        {
            var url = ManageConfiguration.GetMainAppConfiguration(key);
            return string.IsNullOrEmpty(url) ? builtIn : url;
        }
    }
}
