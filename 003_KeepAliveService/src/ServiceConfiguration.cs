using System;
using System.Configuration;
using System.Diagnostics;
using System.Reflection;

namespace KeepAliveService
{
    /// <summary>
    /// Keeps the configuration of the service
    /// </summary>
    public class ServiceConfiguration
    {
        /// <summary>
        /// Whole seconds between two requests. A value of 0 or below parses fine and gives one
        /// request per one-second tick.
        /// </summary>
        public int TimeoutBetweenRunsInSeconds { get; private set; }
        public bool EventLogIncludeRequestedUrls { get; private set; }

        public System.Configuration.Configuration Config { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="log"></param>
        public ServiceConfiguration(ILog log)
        {
            //
            // Open the .config file.
            //
            try
            {
                // If opening fails, Config stays null. Every read below then falls into its catch
                // and uses its default.
                Assembly assembly = Assembly.GetExecutingAssembly();
                Config = ConfigurationManager.OpenExeConfiguration(assembly.Location);
            }
            catch (Exception)
            {
            }

            //Get the timeout value from the configuration file
            try
            {
                // A missing key, a null Config or a non-integer value all end here with 10 seconds
                // and a warning.
                TimeoutBetweenRunsInSeconds =
                    int.Parse(Config.AppSettings.Settings["timeout"].Value);
            }
            catch (Exception)
            {
                TimeoutBetweenRunsInSeconds = 10;
                log.Add(
                    EventLogEntryType.Warning,
                    "The timeout value does not exist in the config file appSettings. Setting to " + TimeoutBetweenRunsInSeconds.ToString() + " seconds.");
            }

            //Get the log requested urls value from the configuration file
            try
            {
                // Any failure leaves URL logging off, and no warning is written.
                EventLogIncludeRequestedUrls =
                    bool.Parse(Config.AppSettings.Settings["logurls"].Value);
            }
            catch (Exception)
            {
                EventLogIncludeRequestedUrls = false;
            }
        }
    }
}
