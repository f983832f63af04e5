using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;

using Microsoft.Crm.Tools.Email.Management;
using Microsoft.Crm.Tools.Email.Providers;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace KeepAliveService
{
    /// <summary>
    /// Keeps up CRM ASP.NET Pool cache by accessing specified views at regular intervals.
    /// </summary>
    public class KeepAliveService : ServiceBase
    {
        #region Constants

        /// <summary>
        /// Content when Configuration Settings File not found error is invoked.
        /// </summary>
        private const string cErrorConfigPath = "Couldn't find: {0}\r\nEnsure this file is in the CRM Email Router Service folder.";

        /// <summary>
        /// Config Settings File Name.
        /// </summary>
        private const string cConfigSettingsFileName = "Microsoft.Crm.Tools.EmailAgent.Configuration.bin";

        #endregion

        #region Fields

        /// <summary>
        /// CRM Email Routing Configuration.
        /// </summary>
        private Microsoft.Crm.Tools.Email.Management.Configuration config = null;

        /// <summary>
        /// CRM Service.
        /// </summary>
        private CrmServiceClient crmService = null;

        /// <summary>
        /// List of view query types to process.
        /// </summary>
        private List<QueryTypes> ViewTypes;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private IContainer components;

        #endregion

        #region Properties
        /// <summary>
        /// Main execution Thread
        /// </summary>
        private Thread MainExecutionThread { get; set; }

        /// <summary>
        /// Command dispatcher
        /// </summary>
        private bool StopCommandReceived { get; set; }

        /// <summary>
        /// Receive pause
        /// </summary>
        private bool Paused { get; set; }

        /// <summary>
        /// Log object
        /// </summary>
        private ILog Log { get; set; }

        /// <summary>
        /// Urls to poll
        /// </summary>
        private List<string> Urls { get; set; }

        /// <summary>
        /// Parsed URLs.
        /// </summary>
        private List<string> UrlsToPing { get; set; }

        /// <summary>
        /// Servers to poll when looking for views
        /// </summary>
        private List<CrmServerConfiguration> Servers { get; set; }

        /// <summary>
        /// Last count of URLs in the config file
        /// </summary>
        private int LastUrlsCount { get; set; }

        /// <summary>
        /// Last count of servers in the config file
        /// </summary>
        private int LastServersCount { get; set; }
        #endregion

        #region Constructors

        /// <summary>
        /// Constructor, creates a new KeepAliveService
        /// </summary>
        public KeepAliveService()
        {
            // LastUrlsCount starts at -1 so the first read that finds no URLs still warns.
            this.InitializeComponent();
            this.Log = new WindowsEventLog(this.EventLog);
            this.LastUrlsCount = -1;
        }

        /// <summary>
        /// Constructor, creates a new KeepAliveService
        /// </summary>
        public KeepAliveService(ILog log)
        {
            this.InitializeComponent();
            this.Log = log;
            this.LastUrlsCount = -1;
        }

        #endregion

        #region Configuration Settings File

        /// <summary>
        /// Gets the Configuration Settings File path.
        /// </summary>
        public static string ConfigurationSettingsFilePath
        {
            // The E-mail Router's binary configuration must sit in the same folder as this
            // assembly.
            get
            {
                return Path.Combine(
                    Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                    cConfigSettingsFileName);
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Refreshes the Agent configuration from the message file.
        /// </summary>
        private void RefreshConfig()
        {
            try
            {
                // Check the message file exists.
                string config = KeepAliveService.ConfigurationSettingsFilePath;
                // When the file is missing, this.config keeps its previous value, which is null on
                // the first run.
                if (File.Exists(config))
                {
                    this.config = Microsoft.Crm.Tools.Email.Management.Configuration.Deserialize(config);
                }
                else
                {
                    this.Log.Add(EventLogEntryType.Error, new Exception(String.Format(cErrorConfigPath, config)));
                }
            }
            catch (Exception ex)
            {
                this.Log.Add(EventLogEntryType.Error, ex);
            }
        }

        #endregion

        #region Service Process

        /// <summary>
        /// Called when the service starts
        /// </summary>
        /// <param name="args">Startup parameters</param>
        protected override void OnStart(string[] args)
        {
            // OnStart returns at once. The work runs on its own thread so the service control
            // manager is not held up.
            this.StartService();
        }

        /// <summary>
        /// Called when the service stops
        /// </summary>
        protected override void OnStop()
        {
            // Only sets a flag and does not wait. The loop sees it within about one second and the
            // thread then ends.
            this.StopCommandReceived = true;
        }

        /// <summary>
        /// Called when the service is paused
        /// </summary>
        protected override void OnPause()
        {
            // Pausing only stops requests. The one-second countdown and list reloads keep running,
            // so on resume a request may go out at the next tick.
            this.Paused = true;
        }

        /// <summary>
        /// Called when the service is resumed
        /// </summary>
        protected override void OnContinue()
        {
            this.Paused = false;
        }

        /// <summary>
        /// Start the background thread that does everything
        /// </summary>
        public void StartService()
        {
            // Prevents a second worker thread. MainExecutionThread is cleared only when Run exits.
            if (this.MainExecutionThread == null)
            {
                this.MainExecutionThread = new Thread(Run);
                this.MainExecutionThread.Start();
            }
        }

        /// <summary>
        /// Pause the service, executed by VS
        /// </summary>
        public void PauseService()
        {
            this.OnPause();
        }

        /// <summary>
        /// Continue the service, executed by VS
        /// </summary>
        public void ContinueService()
        {
            this.OnContinue();
        }

        /// <summary>
        /// This is executed inside the thread
        /// </summary>
        private void Run()
        {
            //clean up 
            this.StopCommandReceived = false;
            // Reset so a start after a stop runs unpaused.
            this.Paused = false;

            //reload the config every time the service starts
            this.RefreshConfig();

            //read the config file
            ServiceConfiguration serviceConfig = null;
            try
            {
                // Without a ServiceConfiguration the loop is skipped and the thread ends at once.
                serviceConfig = new ServiceConfiguration(this.Log);
            }
            catch (Exception x)
            {
                this.Log.Add(EventLogEntryType.Error, x);
            }

            // Starting at 0 sends the first request after the first one-second sleep instead of
            // after a full interval.
            int localSecTimeout = 0;

            //do stuff until the service stops
            if (serviceConfig != null)
            {
                while (this.StopCommandReceived == false)
                {
                    //get the config value
                    bool localLogUrls = serviceConfig.EventLogIncludeRequestedUrls;

                    //load the urls if we don't have them
                    if (this.Urls == null || this.Urls.Count == 0 || this.UrlsToPing.Count == 0)
                    {
                        // The list is rebuilt whenever the queue runs empty, so views are queried
                        // again after every full pass. serviceConfig is built once per Run, so
                        // appSettings changes need a restart. With no URLs configured this reload
                        // repeats every second. A failing view query is logged and the URLs queued
                        // before it are still requested.
                        try
                        {
                            this.ReadServerAndUrlConfiguration(serviceConfig.Config);
                            this.CreateUrlList();
                        }
                        catch (Exception x)
                        {
                            this.Log.Add(EventLogEntryType.Error, x);
                        }
                        if (localLogUrls)
                        {
                            this.Log.Add(EventLogEntryType.Information,
                                "Found " + this.UrlsToPing.Count + " views to poll.");
                        }
                    }

                    //wait (good thing we don't lock anything else;)
                    Thread.Sleep(1000);

                    // One request per interval: with a timeout of 10 and 30 URLs, one full pass
                    // takes about 300 seconds plus request time.
                    localSecTimeout--;

                    if (Paused == false && localSecTimeout <= 0)
                    {

                        string currentUrl = null;

                        //access the url (first come, first served)
                        try
                        {
                            if (this.UrlsToPing.Count > 0)
                            {
                                currentUrl = this.UrlsToPing[0];
                                // The URL is removed before it is requested, so a failing URL is
                                // not retried until the list is rebuilt.
                                this.UrlsToPing.RemoveAt(0);
                            }

                            if (currentUrl != null)
                            {
                                if (localLogUrls)
                                {
                                    this.Log.Add(EventLogEntryType.Information,
                                        "Accessing " + currentUrl);

                                }

                                HttpWebRequest request =
                                    WebRequest.Create(currentUrl) as HttpWebRequest;
                                // The request carries the service account's Windows credentials,
                                // so that account needs access to CRM.
                                request.UseDefaultCredentials = true;

                                // The response is disposed unread. GetResponse throws WebException
                                // on an error status, which the catch logs.
                                using (request.GetResponse())
                                {
                                }
                            }
                        }
                        catch (Exception x)
                        {
                            // Errors are logged and the loop goes on. The interval is reset after
                            // success or failure alike.
                            this.Log.Add(EventLogEntryType.Error, x);
                        }//try

                        //prepare for the next wait cycle
                        localSecTimeout = serviceConfig.TimeoutBetweenRunsInSeconds;
                    }//if


                }//while
            }//if

            // Clearing this lets StartService create a new thread after a stop.
            this.MainExecutionThread = null;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Returns the first existing file info.
        /// </summary>
        /// <returns></returns>
        private FileInfo GetConfigurationFileInfo()
        {
            return new FileInfo(
                Assembly.GetExecutingAssembly().Location + ".txt");
        }

        /// <summary>
        /// Reads the "config" file which includes URLs of ASPX pages to invoke.
        /// </summary>
        private void ReadServerAndUrlConfiguration(System.Configuration.Configuration config)
        {
            // The lists are recreated on every read so removed entries do not linger.
            Urls = new List<string>();
            Servers = new List<CrmServerConfiguration>();
            ViewTypes = new List<QueryTypes>();

            //read the view types from the configuration
            string viewsConfig = string.Empty;
            try
            {
                // A missing "views" key makes Settings return null. .Value then throws, and
                // viewsConfig stays empty.
                viewsConfig = config.AppSettings.Settings["views"].Value;
            }
            catch (Exception)
            {
                //no value specified
            }

            //parse it and add it to this.ViewTypes
            if (string.IsNullOrEmpty(viewsConfig))
            {
                // With no view types, placeholder URLs produce no requests.
                this.Log.Add(EventLogEntryType.Warning, new Exception("No valid views found."));
            }
            else
            {
                this.ParseViewTypesConfiguration(viewsConfig);
            }

            //read the urls from the configuration
            foreach (ConnectionStringSettings entry in
                config.ConnectionStrings.ConnectionStrings)
            {
                // Every connection string entry is taken as a URL and its name is ignored. The
                // collection includes entries inherited from machine.config unless the file clears
                // them.
                this.Urls.Add(entry.ConnectionString);
            }

            // Warns once when the list becomes empty, not on every one-second reload.
            if (this.Urls.Count == 0 && this.LastUrlsCount != 0)
            {
                this.Log.Add(EventLogEntryType.Warning, "No URLs found.");
            }

            this.LastServersCount = this.Servers.Count;
            this.LastUrlsCount = this.Urls.Count;
        }

        /// <summary>
        /// Add a valid view type to the [this.ViewTypes] parameter from the service configuration file.
        /// </summary>
        /// <param name="value"></param>
        private void ParseViewTypesConfiguration(string value)
        {
            // Empty items are dropped, so "LookupView,,SubGrid" gives two entries.
            string[] split = value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string s in split)
            {
                s.Trim();
                try
                {
                    // Case-insensitive, and surrounding spaces are ignored. Numbers are accepted
                    // too, so "64" gives LookupView, and undefined numbers parse without error.
                    QueryTypes entry = (QueryTypes)Enum.Parse(typeof(QueryTypes), s, true);
                    this.ViewTypes.Add(entry);
                }
                catch
                {
                    // Invalid names are logged again each time the list is rebuilt.
                    this.Log.Add(EventLogEntryType.Warning, "Invalid view type: " + s);
                    //just ignore it
                }
            }
        }

        /// <summary>
        /// Parse views configuration from the service configuration file.
        /// </summary>
        /// <param name="value"></param>
        private void ParseServerConfiguration(string line, string value)
        {
            // Expects "server:port,org1,org2,...": the first item is the server and the rest are
            // organizations, at least one.
            string[] split = value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (split.Length < 2)
            {
                this.Log.Add(EventLogEntryType.Warning, "Missing parameters in " + line +
                    ". Specify the server name and at least one organization to process.");
                return;
            }

            CrmServerConfiguration server = new CrmServerConfiguration();
            server.ServerNameAndPort = split[0].Trim();

            for (int i = 1; i < split.Length; i++)
            {
                server.Organizations.Add(split[i].Trim());
            }

            Servers.Add(server);
        }

        /// <summary>
        /// Parses the urls and creates a list of urls to ping.
        /// </summary>
        private void CreateUrlList()
        {
            this.UrlsToPing = new List<string>();

            foreach (string url in this.Urls)
            {
                string currentUrl = url;

                // Placeholder matching is case-sensitive, so "$view-id" is treated as a plain URL.
                int viewEtcIndex = currentUrl.IndexOf("$VIEW-ETC");
                int viewIdIndex = currentUrl.IndexOf("$VIEW-ID");

                //just a regular url, then
                if (viewEtcIndex == -1 && viewIdIndex == -1)
                {
                    // Plain URLs are requested once per pass, unchanged.
                    this.UrlsToPing.Add(currentUrl);
                    continue;
                }

                //without the router configuration there is no server to look for views on
                if (this.config == null)
                {
                    continue;
                }

                //search for the server to access this url on
                foreach (Deployment deployment in this.config.Deployments)
                {
                    // A placeholder URL must still parse as an absolute URI.
                    Uri uri = new Uri(currentUrl);
                    if (deployment.CrmServerUri.GetLeftPart(UriPartial.Authority) ==
                        uri.GetLeftPart(UriPartial.Authority))
                    {
                        //found it
                        crmService = Deployment.GetCrmService(deployment);

                        //get all the views for this
                        EntityCollection entityCollection = this.crmService.RetrieveMultiple(
                            new FetchExpression(Resource1.AllQueries));

                        //for every entity
                        foreach (Entity entity in entityCollection.Entities)
                        {

                            //get the fetch and object type from every one of them
                            string fetchXml = entity["fetchxml"].ToString();
                            // returnedtypecode replaces $VIEW-ETC and the view's Id replaces
                            // $VIEW-ID, every occurrence of each.
                            string returnedTypeCode = entity["returnedtypecode"].ToString();
                            string id = entity.Id.ToString();

                            // The numeric querytype is cast straight to QueryTypes, so only the
                            // number matters, not the name.
                            QueryTypes queryType = (QueryTypes)(int)entity["querytype"];

                            // One URL is queued per view whose type is listed in "views". For
                            // example, 40 such views give 40 requests per pass.
                            if (ViewTypes.Contains(queryType))
                            {
                                //build a new url with the replaced fields
                                string newUrl = currentUrl.Replace("$VIEW-ETC", returnedTypeCode);
                                newUrl = newUrl.Replace("$VIEW-ID", id);

                                this.UrlsToPing.Add(newUrl);
                                //if we don't find the view we will just stand there and not crash
                            }
                        }
                    }
                }
            }
        }

        #endregion

        #region Dispose

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // components is set only by designer code, so it may be null.
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            //
            // KeepAliveService
            //
            this.CanPauseAndContinue = true;
            this.ServiceName = "Keep Alive";

        }
    }

    /// <summary>
    /// A CRM Server and its organizations
    /// </summary>
    public class CrmServerConfiguration
    {
        /// <summary>
        /// ie. crmserver:5555
        /// </summary>
        public string ServerNameAndPort { get; set; }

        /// <summary>
        /// List of organizations; each item looks like this: /org name
        /// </summary>
        public List<string> Organizations { get; private set; }

        /// <summary>
        /// Creates a new empty instance
        /// </summary>
        public CrmServerConfiguration()
        {
            // Created here so Organizations is never null.
            this.Organizations = new List<string>();
        }
    }
}
