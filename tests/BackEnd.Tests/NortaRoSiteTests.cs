/*
 * Drives the NortaRo site over HTTP, as site.sh starts it, against a copy of the sample
 * organizations. A class fixture starts the site once, so every test in the class shares the site
 * and its CRM data, and records made by one test stay for the next. Each test sends requests
 * through an HttpClient that does not follow redirects, then reads CRM records through the sample
 * client to check what the site wrote.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The site as README starts it (nginx and fastcgi-mono-server4), on a copy of the sample organization.
    /// </summary>
    public class SiteFixture : IDisposable
    {
        /// <summary>
        /// Runs before the constructor. NewOrganizations also sets CRM_DATA in this process, so the
        /// site started by site.sh inherits it.
        /// </summary>
        public readonly string Data = Sample.NewOrganizations();

        public SiteFixture()
        {
            // Stops any site left running before starting one on the fresh data.
            Site("stop");
            Site("start");
        }

        public void Dispose()
        {
            Site("stop");
        }

        private static void Site(string command)
        {
            // UseShellExecute is false, so bash runs directly and gets this process's environment,
            // CRM_DATA included.
            ProcessStartInfo start = new ProcessStartInfo("bash", Path.Combine(Sample.Root, "002_NortaRo", "site.sh") + " " + command);
            start.UseShellExecute = false;
            using (Process site = Process.Start(start))
                site.WaitForExit();
        }
    }

    public class NortaRoSiteTests : IClassFixture<SiteFixture>
    {
        private const string Site = "http://127.0.0.1:8090/";
        private const string Email = "c0a7050e-0000-4000-8000-0000000e0001";
        private const string Recipient = "c0a7050e-0000-4000-8000-0000000c0001";
        /// <summary>
        /// Base tracking link. The tests swap the email id or add parameters to make other kinds of
        /// request.
        /// </summary>
        private const string Link = "elink.ashx?e=" + Email + "&u=c0a7050e-0000-4000-8000-0000000000a1&r=" + Recipient + "&o=Contoso";
        private const string Newsletter = "C0A7050E-0000-4000-8000-0000000D1001";
        private const string Offers = "C0A7050E-0000-4000-8000-0000000D1002";
        private const string Subscriptions = Link + "&s=c0a7050e-0000-4000-8000-0000000f1002&m=" + Newsletter + "," + Offers;
        private const string Profile = Link + "&p=c0a7050e-0000-4000-8000-0000000f1001";

        /// <summary>
        /// Redirects are not followed, so the tests can check the status and the Location header of
        /// each 302.
        /// </summary>
        private readonly HttpClient client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri(Site) };
        private readonly IOrganizationService crm;

        /// <summary>
        /// xunit builds a new instance for each test, so CRM_DATA is pointed at the fixture's copy
        /// before each client is made.
        /// </summary>
        public NortaRoSiteTests(SiteFixture site)
        {
            Environment.SetEnvironmentVariable("CRM_DATA", site.Data);
            crm = Sample.Contoso();
        }

        private List<Entity> Records(string entity)
        {
            // QueryByAttribute with no attributes set matches every record of the entity, with all
            // columns.
            return crm.RetrieveMultiple(new QueryByAttribute(entity) { ColumnSet = new ColumnSet(true) }).Entities.ToList();
        }

        private HttpResponseMessage Get(string url)
        {
            return client.GetAsync(url).Result;
        }

        private string Post(string url, string body)
        {
            // Posts as an HTML form would, and fails the test unless the answer is 200.
            HttpResponseMessage response = client.PostAsync(url, new StringContent(body, System.Text.Encoding.UTF8, "application/x-www-form-urlencoded")).Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return response.Content.ReadAsStringAsync().Result;
        }

        private static string ViewState(string page)
        {
            // Takes the value of the hidden __VIEWSTATE field; the result is empty if the page has
            // none.
            return Regex.Match(page, "id=\"__VIEWSTATE\" value=\"([^\"]*)\"").Groups[1].Value;
        }

        private Entity LastClick()
        {
            // Assumes RetrieveMultiple returns clicks in creation order, so the last one is the
            // newest.
            return Records("ralvovel_emailclick").Last();
        }

        [Fact]
        public void ContactUsCreatesALeadFromThePostedForm()
        {
            string page = Get("ContactusPage.aspx").Content.ReadAsStringAsync().Result;
            Assert.Contains("id=\"formPanel\" class=\"show\"", page);
            Assert.Contains("id=\"thanksPanel\" class=\"hide\"", page);

            string viewState = ViewState(page);
            string[] fields = { "email", "firstname", "lastname", "phone", "title", "company", "address1", "address2", "city", "state", "zip", "comment" };
            // Sends the view state so the page handles a postback. Each field's value is "<name>
            // of Jo", so the checks below show how form names map to lead attributes, such as
            // title to salutation and address2 to address1_line2.
            page = Post("ContactusPage.aspx", "__VIEWSTATE=" + WebUtility.UrlEncode(viewState) + "&"
                + string.Join("&", fields.Select(f => f + "=" + WebUtility.UrlEncode(f + " of Jo"))));

            Assert.Contains("id=\"thanksPanel\" class=\"show\"", page);
            Entity lead = Records("lead").Single();
            Assert.Equal("Website ContactUs", lead["subject"]);
            Assert.Equal("email of Jo", lead["emailaddress1"]);
            Assert.Equal("phone of Jo", lead["telephone1"]);
            Assert.Equal("title of Jo", lead["salutation"]);
            Assert.Equal("company of Jo", lead["companyname"]);
            Assert.Equal("address2 of Jo", lead["address1_line2"]);
            Assert.Equal("state of Jo", lead["address1_stateorprovince"]);
            Assert.Equal("zip of Jo", lead["address1_postalcode"]);
            Assert.Equal("comment of Jo", lead["description"]);
        }

        [Fact]
        public void ContactUsWritesTheErrorWhenCrmFails()
        {
            string page = Get("ContactusPage.aspx").Content.ReadAsStringAsync().Result;
            string viewState = ViewState(page);
            // Breaks Contoso.xml for this one post. The finally block restores it so later tests
            // in the shared fixture see intact data.
            string records = Path.Combine(Environment.GetEnvironmentVariable("CRM_DATA"), "Contoso.xml");
            string saved = File.ReadAllText(records);
            File.WriteAllText(records, "<records>");
            try
            {
                page = Post("ContactusPage.aspx", "__VIEWSTATE=" + WebUtility.UrlEncode(viewState) + "&email=jo%40example.com");
            }
            finally
            {
                File.WriteAllText(records, saved);
            }
            // The page writes out the failing exception, so its type name shows up in the HTML.
            Assert.Contains("System.Xml.XmlException", page);
            Assert.DoesNotContain("id=\"thanksPanel\" class=\"show\"", page);
        }

        [Fact]
        public void OpenCountsTheReadAndRedirectsToTheImage()
        {
            // A link with no further parameters is an open: the read is counted and the answer
            // redirects to the tracking image.
            HttpResponseMessage response = Get(Link);

            Assert.Equal(HttpStatusCode.Found, response.StatusCode);
            Assert.Equal(new Uri("http://127.0.0.1:8090/images/pixel.gif"), response.Headers.Location);
            Entity email = crm.Retrieve("email", new Guid(Email), new ColumnSet(true));
            Assert.Equal(1, email["ralvovel_readcount"]);
            Entity bulk = Records("ralvovel_bulkemail").Single();
            Assert.Equal(2, bulk["ralvovel_readcount"]);
            // The email and its bulk email share the same last-read time.
            Assert.Equal(email["ralvovel_lastread"], bulk["ralvovel_lastread"]);
            Entity click = LastClick();
            Assert.Equal(1, ((OptionSetValue)click["ralvovel_clicktype"]).Value);
            Assert.Equal(new Guid(Recipient), ((EntityReference)click["ralvovel_contactid"]).Id);
            Assert.Equal(bulk.Id, ((EntityReference)click["ralvovel_bulkemailid"]).Id);
            Assert.Equal("Spring newsletter", click["ralvovel_name"]);
        }

        [Fact]
        public void OpenOfAnEmailRegardingNoRecordIsRecorded()
        {
            // Creates an email regarding no record, with the recipient contact as a party, to
            // check that an open is still recorded without a campaign.
            Guid email = crm.Create(new Entity("email") { ["subject"] = "Welcome", ["ownerid"] = new EntityReference("systemuser", new Guid("c0a7050e-0000-4000-8000-0000000000a1")) });
            crm.Create(new Entity("activityparty") { ["activityid"] = new EntityReference("email", email), ["partyid"] = new EntityReference("contact", new Guid(Recipient)), ["participationtypemask"] = new OptionSetValue(2) });

            HttpResponseMessage response = Get(Link.Replace(Email, email.ToString()));

            Assert.Equal(new Uri("http://127.0.0.1:8090/images/pixel.gif"), response.Headers.Location);
            Entity click = LastClick();
            Assert.Equal(email, ((EntityReference)click["ralvovel_emailid"]).Id);
            Assert.Equal(new Guid(Recipient), ((EntityReference)click["ralvovel_contactid"]).Id);
            Assert.False(click.Contains("ralvovel_campaignactivityid"));
        }

        [Fact]
        public void LinkClickRedirectsToTheCampaignsUrlAndRecordsTheClientType()
        {
            object reads = crm.Retrieve("email", new Guid(Email), new ColumnSet("ralvovel_readcount"))["ralvovel_readcount"];
            HttpResponseMessage response = Get(Link + "&l=c0a7050e-0000-4000-8000-0000000e1001&ua=Thunderbird%2F115");

            Assert.Equal(new Uri("http://127.0.0.1:8090/ContactusPage.aspx?campaign=Spring-Sale"), response.Headers.Location);
            Entity click = LastClick();
            Assert.Equal(2, ((OptionSetValue)click["ralvovel_clicktype"]).Value);
            Assert.Equal("Thunderbird/115", click["ralvovel_useragent"]);
            // The stored client type keeps a trailing space.
            Assert.Equal("Thunderbird ", click["ralvovel_recipientclienttype"]);
            Assert.Equal(reads, crm.Retrieve("email", new Guid(Email), new ColumnSet("ralvovel_readcount"))["ralvovel_readcount"]);
        }

        [Fact]
        public void SubscriptionFormShowsTheListsAndItsPostChangesTheMemberships()
        {
            string page = Get(Subscriptions).Content.ReadAsStringAsync().Result;
            Assert.Contains("Your subscriptions, Jane", page);
            // Newsletter is checked and Offers is not, following the recipient's memberships in
            // the sample data.
            Assert.Contains("<input type=checkbox  checked  name='" + Newsletter + "' title='Newsletter'>", page);
            Assert.Contains("<input type=checkbox  name='" + Offers + "' title='Offers'>", page);
            Assert.Contains("<input type=hidden name=\"ml\" value=\"hash\" />", page);
            Assert.Contains("<img src=\"http://127.0.0.1:8090/images/pixel.gif?utmac=UA-000000-1", page);

            // Newsletter is sent only as True, and Offers as False plus "on". Afterwards Offers is
            // the only membership and Newsletter is unsubscribed, so the checkbox's "on" decides,
            // not the True/False text.
            page = Post(Subscriptions, "ml=hash&" + Newsletter + "=True&" + Offers + "=False&" + Offers + "=on");

            Assert.Contains("<form method=\"post\">Your subscriptions have been updated.</form>", page);
            Assert.Equal(new[] { Offers }, Records("listmember").Select(m => ((EntityReference)m["listid"]).Id.ToString().ToUpperInvariant()));
            // Sorted so the comparison does not depend on the order of the records.
            Assert.Equal(new[] { Newsletter + "=False", Offers + "=True" }, Records("ralvovel_listsubscription")
                .Select(s => ((EntityReference)s["ralvovel_listid"]).Id.ToString().ToUpperInvariant() + "=" + s["ralvovel_subscribed"]).OrderBy(s => s));
            Entity click = LastClick();
            Assert.Equal(6, ((OptionSetValue)click["ralvovel_clicktype"]).Value);
            Assert.Equal("Subscriptions [su]", click["ralvovel_templatename"]);
        }

        [Fact]
        public void ProfileFormShowsTheRecipientAndItsPostUpdatesRecipientAndParent()
        {
            string page = Get(Profile).Content.ReadAsStringAsync().Result;
            Assert.Contains("<title>Your profile</title>", page);
            // Only the text before </head> is searched, so the style must be in the head.
            Assert.Contains("<style>h1 { color: #336; }</style>", page.Substring(0, page.IndexOf("</head>")));
            Assert.Contains("name=\"contact:firstname\" value=\"Jane\"", page);
            Assert.Contains("name=\"contact:donotsendmm\" value=\"0\"", page);
            Assert.Contains("<input type=\"hidden\" name=\"pu\" value=\"True\" /><input type=\"submit\" title=\"Submit\" value=\"Submit\" />", page);
            Assert.Equal(3, ((OptionSetValue)LastClick()["ralvovel_clicktype"]).Value);

            // Field names are "entity:attribute", with the colon sent as %3A. The plus in
            // "555+0101" decodes to a space, and donotsendmm=1 is stored as true.
            page = Post(Profile, "pu=True&contact%3Afirstname=Janet&contact%3Atelephone1=555+0101&contact%3Adonotsendmm=1&account%3Atelephone1=555-0200");

            Assert.Contains("Your profile has been updated.", page);
            Assert.Contains("name=\"contact:firstname\" value=\"Janet\"", page);
            Entity contact = crm.Retrieve("contact", new Guid(Recipient), new ColumnSet(true));
            Assert.Equal("Janet", contact["firstname"]);
            Assert.Equal("555 0101", contact["telephone1"]);
            Assert.Equal(true, contact["donotsendmm"]);
            // The account fields are written to the contact's parent customer.
            Assert.Equal("555-0200", crm.Retrieve("account", ((EntityReference)contact["parentcustomerid"]).Id, new ColumnSet("telephone1"))["telephone1"]);
            Entity click = LastClick();
            Assert.Equal(4, ((OptionSetValue)click["ralvovel_clicktype"]).Value);
            Assert.Equal(1, ((OptionSetValue)click["ralvovel_responsetype"]).Value);
        }

        [Fact]
        public void RequestsFromInsideCrmRecordNoClickAndBadIdsGoToTheErrorPage()
        {
            int clicks = Records("ralvovel_emailclick").Count;
            // A Referrer from the CRM's own address marks the request as coming from inside CRM:
            // it is still redirected, but no click is recorded.
            HttpRequestMessage preview = new HttpRequestMessage(HttpMethod.Get, Link + "&l=c0a7050e-0000-4000-8000-0000000e1001");
            preview.Headers.Referrer = new Uri("http://localhost:5555/Contoso/main.aspx");

            Assert.Equal(new Uri("http://127.0.0.1:8090/ContactusPage.aspx?campaign=Spring-Sale"), client.SendAsync(preview).Result.Headers.Location);
            Assert.Equal(clicks, Records("ralvovel_emailclick").Count);

            Uri error = new Uri("http://127.0.0.1:8090/ContactusPage.aspx");
            // A malformed email id, an unknown email id and an unknown link id all redirect to the
            // contact page with no query, and none of them records a click.
            Assert.Equal(error, Get(Link.Replace(Email, "not-a-guid")).Headers.Location);
            Assert.Equal(error, Get(Link.Replace(Email, Guid.NewGuid().ToString())).Headers.Location);
            Assert.Equal(error, Get(Link + "&l=" + Guid.NewGuid()).Headers.Location);
            Assert.Equal(clicks, Records("ralvovel_emailclick").Count);
        }
    }
}
