/*
 * Runs KeepAliveService as the program would, against a local HttpListener that records the raw
 * URL of each request. The constructor picks a free port, starts the listener thread, copies the
 * sample organizations and writes a router configuration whose Contoso deployment points at the
 * listener. Each test then writes the service's .config through Start and checks the recorded URLs
 * and the log entries. Dispose stops the service before closing the listener.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using KeepAliveService;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The service as the program creates it, with the router configuration and its .config next
    /// to it, requesting a local HttpListener that stands for the CRM web server.
    /// </summary>
    public class KeepAliveServiceTests : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Filled by the listener thread and read by the tests, so every access locks the list.
        /// </summary>
        private readonly List<string> requests = new List<string>();
        private readonly MemoryLog log = new MemoryLog();
        private readonly string server;
        private KeepAliveService.KeepAliveService service;

        /// <summary>
        /// Keeps each entry as "Type: message", the exact form the tests look for.
        /// </summary>
        private class MemoryLog : ILog
        {
            public readonly List<string> Entries = new List<string>();

            public void Add(EventLogEntryType type, string message)
            {
                // The lock is needed because the service writes to the log from its own thread
                // while tests read Entries.
                lock (Entries) Entries.Add(type + ": " + message);
            }

            public void Add(EventLogEntryType type, string message, params object[] args)
            {
                Add(type, String.Format(message, args));
            }

            public void Add(EventLogEntryType type, Exception x)
            {
                Add(type, x.Message);
            }
        }

        public KeepAliveServiceTests()
        {
            // Binding to port 0 lets the system choose a free port. The probe is stopped so that
            // HttpListener can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            server = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            listener.Prefixes.Add(server + "/");
            listener.Start();
            // A background thread, so it never keeps the test process alive. Once Dispose closes
            // the listener, GetContext throws and the empty catch ends the loop quietly.
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = listener.GetContext();
                        lock (requests) requests.Add(context.Request.RawUrl);
                        // Closing with no body answers each request with a status of 200.
                        context.Response.Close();
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();

            // Sets CRM_DATA to a fresh copy of the sample organizations, which the service reads.
            Sample.NewOrganizations();
            // Writes the router configuration next to the test binaries, where the service looks
            // for it. Contoso's server URI is the listener plus /Contoso.
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Microsoft.Crm.Tools.EmailAgent.Configuration.bin"),
                "<Configuration><Deployments><Deployment><Id>c0a7050e-0000-4000-8000-000000000001</Id><Enabled>true</Enabled>"
                + "<CrmServerUri>" + server + "/Contoso</CrmServerUri></Deployment></Deployments></Configuration>");
        }

        public void Dispose()
        {
            if (service != null)
                service.Stop();
            listener.Close();
        }

        private void Start(string appSettings)
        {
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KeepAliveService.exe.config"),
                "<configuration><appSettings>" + appSettings + "</appSettings><connectionStrings><clear />"
                + "<add name=\"Home\" connectionString=\"" + server + "/plain\" />"
                + "<add name=\"Views\" connectionString=\"" + server + "/views?etc=$VIEW-ETC&amp;id=$VIEW-ID\" />"
                + "</connectionStrings></configuration>");
            service = new KeepAliveService.KeepAliveService(log);
            service.StartService();
        }

        /// <summary>
        /// Polls at most 100 times, 100 ms apart (about 10 seconds), then returns whatever has
        /// arrived, even if it is fewer than count.
        /// </summary>
        private string[] WaitForRequests(int count)
        {
            for (int i = 0; i < 100 && Requests().Length < count; i++)
                Thread.Sleep(100);
            return Requests();
        }

        private string[] Requests()
        {
            lock (requests) return requests.ToArray();
        }

        /// <summary>
        /// Reads the private MainExecutionThread property by reflection; a non-null value means the
        /// worker thread is still set.
        /// </summary>
        private bool Running()
        {
            return typeof(KeepAliveService.KeepAliveService)
                .GetProperty("MainExecutionThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service) != null;
        }

        /// <summary>
        /// Gives the worker up to 3 seconds (30 checks, 100 ms apart) to finish after Stop.
        /// </summary>
        private void StopAndWait()
        {
            service.Stop();
            for (int i = 0; i < 30 && Running(); i++)
                Thread.Sleep(100);
        }

        [Fact]
        public void RequestsPlainUrlsAndOneUrlPerViewOfAListedTypeUntilStopped()
        {
            // A 1-second interval with URL logging on. The views list has stray spaces and one
            // unknown type, Bogus.
            Start("<add key=\"timeout\" value=\"1\" /><add key=\"logurls\" value=\"true\" />"
                + "<add key=\"views\" value=\"MainApplicationView, LookupView,Bogus\" />");

            // One round requests the plain URL first, then one URL for each view of the two listed
            // types.
            string[] first = WaitForRequests(3).Take(3).ToArray();
            Assert.Equal(new[]
            {
                "/plain",
                "/views?etc=contact&id=c0a7050e-0000-4000-8000-000000000051",
                "/views?etc=account&id=c0a7050e-0000-4000-8000-000000000052"
            }, first);
            Assert.Contains("Warning: Invalid view type: Bogus", log.Entries);
            Assert.Contains("Information: Found 3 views to poll.", log.Entries);
            Assert.Contains("Information: Accessing " + server + "/plain", log.Entries);

            // The first 1.2-second sleep lets a round already under way finish. The count must
            // then stay the same for 2 more seconds, which is two whole intervals.
            service.PauseService();
            Thread.Sleep(1200);
            int paused = Requests().Length;
            Thread.Sleep(2000);
            Assert.Equal(paused, Requests().Length);

            service.ContinueService();
            Assert.True(WaitForRequests(paused + 1).Length > paused);

            // After the stop, no request may arrive in 1.5 seconds, more than one interval.
            StopAndWait();
            Assert.False(Running());
            int stopped = Requests().Length;
            Thread.Sleep(1500);
            Assert.Equal(stopped, Requests().Length);
        }

        [Fact]
        public void WithAFailingCrmOrWithoutTheRouterFileThePlainUrlIsStillRequested()
        {
            // Writing an unclosed "<records>" into Contoso.xml makes every CRM read fail with an
            // XML error.
            string records = Path.Combine(Environment.GetEnvironmentVariable("CRM_DATA"), "Contoso.xml");
            string settings = "<add key=\"timeout\" value=\"1\" /><add key=\"views\" value=\"LookupView\" />";
            File.WriteAllText(records, "<records>");
            Start(settings);
            // Even with CRM failing, each 1-second round still requests the plain URL, so two
            // rounds give two plain requests.
            Assert.Equal(new[] { "/plain", "/plain" }, WaitForRequests(2).Take(2));
            lock (log.Entries)
                Assert.Contains(log.Entries, entry => entry.StartsWith("Error"));

            StopAndWait();
            lock (log.Entries)
                log.Entries.Clear();
            // Restores Contoso.xml but deletes the router file, so the second run fails in another
            // way.
            File.Copy(Path.Combine(Sample.Folder, "Contoso.xml"), records, true);
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Microsoft.Crm.Tools.EmailAgent.Configuration.bin"));
            // Requests from the first run are still in the list, so the second run's requests are
            // counted from this offset.
            int before = Requests().Length;
            Start(settings);
            Assert.Equal(new[] { "/plain", "/plain" }, WaitForRequests(before + 2).Skip(before).Take(2));
            lock (log.Entries)
                Assert.StartsWith("Error: Couldn't find: ", Assert.Single(log.Entries, entry => entry.StartsWith("Error")));
        }

        [Fact]
        public void MissingSettingsGiveWarningsAndTheDefaults()
        {
            // Empty appSettings leave the timeout, views and URL logging at their defaults.
            Start(string.Empty);

            Assert.Equal(new[] { "/plain" }, WaitForRequests(1));
            // With the 10-second default, no second request can come within 2.5 seconds.
            Thread.Sleep(2500);
            // the default interval is 10 seconds, and URLs are not logged
            Assert.Equal(new[] { "/plain" }, Requests());
            Assert.Contains("Warning: The timeout value does not exist in the config file appSettings. Setting to 10 seconds.", log.Entries);
            Assert.Contains("Warning: No valid views found.", log.Entries);
            Assert.DoesNotContain(log.Entries, entry => entry.StartsWith("Information: Accessing"));
        }
    }
}
