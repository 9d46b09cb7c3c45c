namespace Melravia.PureAccess.ADPod.Data
{
    using System;
    using System.IO;
    using Newtonsoft.Json;
    using Melravia.PureAccess.ADPod.Entity;

    /// <summary>
    /// Reads the settings file when it is created and writes it back on SaveLocalConfig. The file
    /// is LocalConfig.json beside the program, or the one that ADPOD_SETTINGS names.
    /// </summary>
    public class LocalConfigDao : ILocalConfigDao
    {
        public LocalConfigEntity LocalConfig { get; set; }

        public LocalConfigDao()
        {
            this.InitializeConfig();
        }

        private static string SettingsPath
        {
            get { return Environment.GetEnvironmentVariable("ADPOD_SETTINGS") ?? Path.Combine(AppContext.BaseDirectory, "LocalConfig.json"); }
        }

        public void InitializeConfig()
        {
            this.LocalConfig = JsonConvert.DeserializeObject<LocalConfigEntity>(File.ReadAllText(SettingsPath));
        }

        public void SaveLocalConfig()
        {
            File.WriteAllText(SettingsPath, JsonConvert.SerializeObject(this.LocalConfig, Formatting.Indented));
        }
    }
}
