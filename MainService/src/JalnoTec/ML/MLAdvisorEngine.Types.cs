/*
 * Nested data types for MLAdvisorEngine: plain field holders for health readings, software update
 * candidates, network speed samples and password entries, plus a run-mode enum. They hold values
 * only and have no methods of their own.
 */
using System;
using Config;
using logmanager;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Management;
using System.Net.Http;
using Microsoft.Win32;
using System.Security.Cryptography;
using CommonLib;
using JalnoTec;
using datalib;
using FileManager;
using PipeComunicator;
using ProcessManager;
using wmilb;

namespace JalnoTec.ML
{
    public sealed partial class MLAdvisorEngine : IDisposable
    {
        /// <summary>
        /// Private record of one health reading: CPU, RAM and disk use, 7-day crash and cleaner
        /// counts, startup pressure and the HealthScore value, stamped in UTC.
        /// </summary>
        private sealed class HealthSample
        {
            public DateTime TimestampUtc;
            public double Cpu;
            public double Ram;
            public double Disk;
            public int CrashFrequency7d;
            public int StartupPressure;
            public int CleanerSignals7d;
            public double HealthScore;
        }

        public sealed class SoftwareUpdateCandidate
        {
            public string Name;
            public string Id;
            public string CurrentVersion;
            public string AvailableVersion;
        }

        public sealed class SpeedTestSample
        {
            public DateTime TimestampUtc;
            public double PingMs;
            public double JitterMs;
            public double PacketLoss;
            public double ServerConsistencyMs;
            public string Classification;
        }

        /// <summary>
        /// The JsonProperty attributes make Newtonsoft.Json read and write these fields under the
        /// lowercase snake_case keys title, url, password, password_hash and breach_status instead
        /// of the field names.
        /// </summary>
        public sealed class PasswordEntry
        {
            [JsonProperty("title")] public string Title;
            [JsonProperty("url")] public string Url;
            [JsonProperty("password")] public string Password;
            [JsonProperty("password_hash")] public string PasswordHash;
            [JsonProperty("breach_status")] public string BreachStatus;
        }

        private sealed partial class StartupItem
        {
        }

        /// <summary>
        /// Private two-value enum; Boot is listed first, so it is the value 0 that an unset RunMode
        /// field holds.
        /// </summary>
        private enum RunMode
        {
            Boot,
            Incremental
        }
    }
}
