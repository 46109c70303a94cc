namespace Elnolix.PostboxServer.Models
{
    /// <summary>
    /// Class that holds the parameters for the log cleaner service process
    /// </summary>
    public class LogCleanerParams
    {         
        /// <summary>
        /// Creates a new instance of <see cref="LogCleanerParams"/>
        /// </summary>
        /// <param name="path">Path of the folder that stores the logs</param>
        /// <param name="retentionPeriod">Numbers of days logs are kept before being deleted</param>
        public LogCleanerParams(string path, int retentionPeriod)
        {
            // Both values are stored without checks, so an empty path or a zero or negative
            // retention period is kept unchanged.
            LogFilesPath = path;
            LogsRetentionPeriod = retentionPeriod;
        }

        /// <summary>
        /// Path of the folder that stores the logs
        /// </summary>
        public string LogFilesPath { get; private set; }

        /// <summary>
        /// Numbers of days logs are kept before being deleted
        /// </summary>
        public int LogsRetentionPeriod { get; private set; }
    }
}
