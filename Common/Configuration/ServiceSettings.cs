/*
 * Serves every settings interface of the service from one dictionary of strings. Each property
 * looks up its own name as the key and converts the text again on every read, so nothing is cached
 * and a new value takes effect at the next access. Update reports which keys differ, so
 * subscribers can re-read only what they depend on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using Contracts;

namespace Configuration
{
    /// <summary>
    /// The service's settings, one key for each property, named after it; a key that is missing
    /// or empty takes the property's default.
    /// </summary>
    public class ServiceSettings : IConfiguration, IReceiveConfiguration, ILocationConfiguration,
        IDeliveryConfiguration, IJobStoreConfiguration, ICommonConfiguration
    {
        private IDictionary<string, string> values;

        public event Action<string[]> ConfigurationChanged;

        public ServiceSettings(IDictionary<string, string> values)
        {
            // Copies the entries, so later changes to the caller's dictionary have no effect until
            // they are passed to Update.
            this.values = new Dictionary<string, string>(values);
        }

        /// <summary>
        /// Takes the new values and raises ConfigurationChanged with the keys whose value changed.
        /// </summary>
        public void Update(IDictionary<string, string> newValues)
        {
            // Compares over the union of both key sets, with a missing key reading as null: old
            // {Port=515} and new {Port=516, HttpPort=8086} yield [Port, HttpPort].
            var changedKeys = values.Keys.Union(newValues.Keys)
                .Where(key => Value(values, key) != Value(newValues, key)).ToArray();
            values = new Dictionary<string, string>(newValues);
            if (changedKeys.Length > 0)
            {
                // Raised only after the new dictionary is in place, so handlers that read
                // properties already see the new values; with no changed key nothing is raised.
                ConfigurationChanged?.Invoke(changedKeys);
            }
        }

        /// <summary>
        /// Keys are the property names themselves, matching the nameof keys used by the properties
        /// below.
        /// </summary>
        public string GetKey(string propertyName) => propertyName;

        public int UiLaunchAttempts => Get(nameof(UiLaunchAttempts), 3);
        public TimeSpan UiLaunchAttemptTimeout => Get(nameof(UiLaunchAttemptTimeout), TimeSpan.FromSeconds(30));
        public int UiLaunchCheckInterval => Get(nameof(UiLaunchCheckInterval), 60);
        public string Brand => Get(nameof(Brand), "Print Client");
        public int BufferSize => Get(nameof(BufferSize), 65536);
        public bool DumpMemoryOnCrash => Get(nameof(DumpMemoryOnCrash), false);
        public string SpoolerId => Get(nameof(SpoolerId), Environment.MachineName);
        public Resolution PreviewResolution => Get(nameof(PreviewResolution), Resolution.NoRendering);
        public string ServerAddress => Get(nameof(ServerAddress), "http://127.0.0.1:8085/");
        public TimeSpan ServerCheckInterval => Get(nameof(ServerCheckInterval), TimeSpan.FromSeconds(30));

        public bool IsServer => Get(nameof(IsServer), false);
        public int Port => Get(nameof(Port), 515);
        public bool LegacyClientEnabled => Get(nameof(LegacyClientEnabled), false);
        public int LegacyClientPort => Get(nameof(LegacyClientPort), 9100);
        public int HttpPort => Get(nameof(HttpPort), 8086);
        public string ListeningForJobsOnAddress => Get(nameof(ListeningForJobsOnAddress), "0.0.0.0");
        public int MaxParallelJobProcessing => Get(nameof(MaxParallelJobProcessing), 4);
        public JobLanguage DefaultJobLanguage => Get(nameof(DefaultJobLanguage), JobLanguage.PCL);
        public string DefaultPaperSize => Get(nameof(DefaultPaperSize), "A4");
        public bool? DeviceUpdate => Get<bool?>(nameof(DeviceUpdate), false);
        public TimeSpan DeviceUpdateInterval => Get(nameof(DeviceUpdateInterval), TimeSpan.FromMinutes(5));
        public Resolution JobAnalysisResolution => Get(nameof(JobAnalysisResolution), Resolution.Dpi150);
        /// <summary>
        /// The value is an encoding name handed to Encoding.GetEncoding on every access; a name it
        /// does not know makes each read throw.
        /// </summary>
        public Encoding LprEncoding => Encoding.GetEncoding(Get(nameof(LprEncoding), "utf-8"));
        public bool ParseUserNameFromPjl => Get(nameof(ParseUserNameFromPjl), false);
        /// <summary>
        /// Group 1 captures everything after the equals sign up to the end of the line.
        /// </summary>
        public string UserNamePjlPattern => Get(nameof(UserNamePjlPattern), @"@PJL\s+SET\s+USERNAME\s*=\s*([^\r\n]*)");
        public string UserNamesToBeReplaced => Get(nameof(UserNamesToBeReplaced), "");
        public string UserNameTitlePattern => Get(nameof(UserNameTitlePattern), @"^([^:]+):");
        public int WaitForDataTimeout => Get(nameof(WaitForDataTimeout), 30000);

        /// <summary>
        /// The key is Spooling rather than a property name of this class, and each access builds a
        /// new Location object.
        /// </summary>
        public Location Current => new Location { Spooling = Get("Spooling", true) };

        public bool SaveTickets => Get(nameof(SaveTickets), false);
        public string JobDataDump => Get(nameof(JobDataDump), "JobDataDump");

        public string Path => Get(nameof(Path), "JobStore");
        public string SharedPath => Get(nameof(SharedPath), "SharedJobStore");
        /// <summary>
        /// The default is written as a long so that T is inferred as long and the converter parses
        /// the text as a long.
        /// </summary>
        public long MinimumFreeDiskSpaceMB => Get(nameof(MinimumFreeDiskSpaceMB), 100L);

        /// <summary>
        /// Converts with the type's TypeConverter in the invariant culture: Port "516" gives 516,
        /// UiLaunchAttemptTimeout "00:00:45" gives 45 seconds, PreviewResolution "Dpi300" gives
        /// Dpi300. A missing key or empty text gives the default; text the converter cannot parse
        /// throws at the property read.
        /// </summary>
        private T Get<T>(string key, T defaultValue)
        {
            var value = Value(values, key);
            return string.IsNullOrEmpty(value)
                ? defaultValue
                : (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(value);
        }

        private static string Value(IDictionary<string, string> source, string key)
        {
            return source.TryGetValue(key, out var value) ? value : null;
        }
    }
}
