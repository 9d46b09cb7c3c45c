using Melravia.PureAccess.ADPod.Entity;
namespace Melravia.PureAccess.ADPod.Data
{
    /// <summary>
    /// Holds the platform URL and credentials that each request reads afresh.
    /// </summary>
    public interface ILocalConfigDao
    {
        // Contains local configuration such as the PureAccess url, username and password
        LocalConfigEntity LocalConfig { get; set; }

        /// <summary>
        /// Expected to run before LocalConfig is read.
        /// </summary>
        void InitializeConfig();

        /// <summary>
        /// Persists the current LocalConfig, including any changes made in memory.
        /// </summary>
        void SaveLocalConfig();

    }
}
