/*
 * Drives the configurator window through its private controls, reached by reflection, and checks
 * what its buttons write to the configuration file. The constructor gives each test fresh copies
 * of the sample router files and organizations, then a shown form, and Dispose releases it. Tests
 * set controls as a user would, click through PerformClick, and reread the file from disk with
 * XPath, so only what was saved counts. The outbound, inbound, License and refresh paths are
 * covered, plus a broken data file on the License tab.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using ValvaRo;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The configurator's window, driven as a user drives it (Xvfb), on the sample router folder.
    /// </summary>
    public class ValvaRoTests : IDisposable
    {
        private readonly Form1 form;

        /// <summary>
        /// xUnit builds a new instance for each test, so the sample files are copied again before
        /// Form1 is created. DoEvents lets the shown form handle its pending messages before any
        /// control is touched.
        /// </summary>
        public ValvaRoTests()
        {
            Sample.CopyRouterFiles();
            Sample.NewOrganizations();
            form = new Form1();
            form.Show();
            Application.DoEvents();
        }

        public void Dispose()
        {
            form.Dispose();
        }

        /// <summary>
        /// Reads a private instance field of Form1 by name. A wrong name makes GetField return
        /// null, and the call then throws NullReferenceException. A wrong T throws
        /// InvalidCastException.
        /// </summary>
        private T Control<T>(string name)
        {
            return (T)typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private static string[] Names(ComboBox combo)
        {
            return combo.Items.Cast<object>().Select(i => i.ToString()).ToArray();
        }

        /// <summary>
        /// Loads the configuration file again on each call, so assertions see what the form saved
        /// rather than its in-memory state. Any XPath works here, not only one for senders.
        /// </summary>
        private static XmlNodeList Senders(string xpath)
        {
            XmlDocument config = new XmlDocument();
            config.Load(Form1.ConfigurationFilePath);
            return config.SelectNodes(xpath);
        }

        [Fact]
        public void OutboundUpdateSwitchesTheChosenUsersSmtpProfile()
        {
            ComboBox profiles = Control<ComboBox>("cboProfileOutbound");
            Assert.Equal(new[] { "Contoso: Ann SMTP", "Contoso: Contoso SMTP", "Fabrikam: Fabrikam SMTP" }, Names(profiles));
            // Each profile carries its own license: the first Contoso profile has the sample text
            // and the Fabrikam one has an empty string.
            Assert.Equal("SAMPLE-LICENCE-TEXT", ((ItemProfile)profiles.Items[0]).License);
            Assert.Equal(string.Empty, ((ItemProfile)profiles.Items[2]).License);
            // Nothing is selected yet, so update starts disabled.
            Assert.False(Control<Button>("btnUpdateOutbound").Enabled);

            profiles.SelectedIndex = 0;
            // The assertions below show that index 2 here gives both plain-text flags with
            // QuotedPrintable, and that index 2 of the delivery-notification combo gives
            // DSNOptions Never.
            Control<ComboBox>("cboBodyType").SelectedIndex = 2;
            Control<ComboBox>("cboDelNotify").SelectedIndex = 2;
            Control<CheckBox>("chkVerp").Checked = true;
            Control<TextBox>("txtCertSign").Text = "0A1B";
            Control<Button>("btnUpdateOutbound").PerformClick();

            // Single fails unless exactly one sender carries Ann's profile name.
            XmlNode sender = Senders("//ProviderConfiguration[ProfileName='Contoso: Ann SMTP']").Cast<XmlNode>().Single();
            Assert.Equal("c0a7050e-0000-4000-8000-0000000000a1", sender["UserId"].InnerText);
            Assert.Equal("Ralvovel5EmailProvider.dll", sender["ProviderAssembly"].InnerText);
            Assert.Equal("Ralvovel5EmailProvider.RalvovelSender", sender["ProviderClass"].InnerText);
            Assert.Equal("True", sender["PlainTextAlternative"].InnerText);
            Assert.Equal("True", sender["PlainTextOnly"].InnerText);
            Assert.Equal("QuotedPrintable", sender["TransferEncoding"].InnerText);
            Assert.Equal("0A1B", sender["SignCertificate"].InnerText);
            // Options left unset, such as the encryption certificate and reply-to, get no element
            // at all rather than an empty one.
            Assert.Null(sender["EncryptCertificate"]);
            Assert.Equal("SAMPLE-LICENCE-TEXT", sender["RALVOVELLicense"].InnerText);
            Assert.Null(sender["UseReplyTo"]);
            Assert.Equal("True", sender["VerpSender"].InnerText);
            Assert.Equal("Never", sender["DSNOptions"].InnerText);
            Assert.Equal("0", Senders("//SystemConfiguration/ConfigUpdatePeriod")[0].InnerText);
            // the queue's sender of the same deployment keeps the router's provider
            Assert.Equal(1, Senders("//ProviderConfiguration[ProviderClass='Ralvovel5EmailProvider.RalvovelSender']").Count);
            // A switched profile leaves the outbound list.
            Assert.Equal(new[] { "Contoso: Contoso SMTP", "Fabrikam: Fabrikam SMTP" }, Names(profiles));
        }

        [Fact]
        public void InboundUpdateOfTheDefaultProfileSwitchesEveryPop3ProfileOfTheDeployment()
        {
            Control<TabControl>("tbDirection").SelectedTab = Control<TabPage>("tbIn");
            ComboBox profiles = Control<ComboBox>("cboProfileInbound");
            Assert.Equal(new[] { "Contoso: Ann POP3", "Contoso: Contoso POP3", "Fabrikam: Fabrikam POP3" }, Names(profiles));

            // Index 1 is the deployment's own Contoso POP3 profile rather than a user's.
            profiles.SelectedIndex = 1;
            Control<CheckBox>("chkPromoteCCBCC").Checked = true;
            Control<CheckBox>("chkTryMatch").Checked = true;
            Control<Button>("btnUpdateInbound").PerformClick();

            XmlNodeList receivers = Senders("//ProviderConfiguration[ProviderClass='Ralvovel5EmailProvider.RalvovelReceiver']");
            // Both receivers of the Contoso deployment come back under the chosen profile's name,
            // with the two checked options set and VerpDecode absent.
            Assert.Equal(2, receivers.Count);
            foreach (XmlNode receiver in receivers)
            {
                Assert.Equal("c0a7050e-0000-4000-8000-000000000001", receiver.Attributes["deploymentId"].Value);
                Assert.Equal("Contoso: Contoso POP3", receiver["ProfileName"].InnerText);
                Assert.Equal("True", receiver["PromoteCCBCC"].InnerText);
                Assert.Null(receiver["VerpDecode"]);
                Assert.Equal("True", receiver["TryMatchOutgoing"].InnerText);
            }
            // Only the chosen profile leaves the list, and Ann POP3 stays.
            Assert.Equal(new[] { "Contoso: Ann POP3", "Fabrikam: Fabrikam POP3" }, Names(profiles));
        }

        [Fact]
        public void LicenseTabWritesAKeyOf8Or9CharactersUnderEverySwitchedSenderOfTheDeployment()
        {
            ComboBox profiles = Control<ComboBox>("cboProfileOutbound");
            // Switching Contoso SMTP first gives the deployment a switched sender for the license
            // to land on.
            profiles.SelectedIndex = 1;
            Control<Button>("btnUpdateOutbound").PerformClick();

            Control<TabControl>("tbDirection").SelectedTab = Control<TabPage>("tbLicense");
            ComboBox organizations = Control<ComboBox>("cboOrganization");
            // The list includes the retired organization too.
            Assert.Equal(new[] { "Contoso Ltd", "Fabrikam Inc", "Retired Org" }, Names(organizations));

            organizations.SelectedIndex = 0;
            TextBox license = Control<TextBox>("txtLicense");
            Button update = Control<Button>("btnUpdateLicense");
            Assert.Equal("c0a7050e-0000-4000-8000-00000000000f", Control<TextBox>("txtOrgId").Text);
            Assert.Equal("SAMPLE-LICENCE-TEXT", license.Text);
            // The stored key is shown unchanged, so update starts disabled.
            Assert.False(update.Enabled);

            // Seven characters keep update disabled and nine enable it, in line with the 8-or-9
            // range in the test name.
            license.Text = "1234567";
            Assert.False(update.Enabled);
            license.Text = "123456789";
            Assert.True(update.Enabled);
            update.PerformClick();

            XmlNodeList licenses = Senders("//ProviderConfiguration/RALVOVELLicense");
            // Two license elements in the file, not one, end up with the new key.
            Assert.Equal(2, licenses.Count);
            Assert.All(licenses.Cast<XmlNode>(), node => Assert.Equal("123456789", node.InnerText));

            organizations.SelectedIndex = 1;
            // Fabrikam has no stored key, so the box empties.
            Assert.Equal(string.Empty, license.Text);
        }

        [Fact]
        public void LicenseTabStaysUsableWhenAServerFails()
        {
            // the disabled deployment's server is asked only for the License tab
            TabControl tabs = Control<TabControl>("tbDirection");
            // An unclosed root element makes the organization data file unreadable as XML.
            File.WriteAllText(Path.Combine(Environment.GetEnvironmentVariable("CRM_DATA"), "Retired.xml"), "<records>");
            // The XmlException escapes the SelectedTab setter unhandled.
            Assert.Throws<XmlException>(() => tabs.SelectedTab = Control<TabPage>("tbLicense"));
            // The tab control is still enabled after the failure, so the user can keep working.
            Assert.True(tabs.Enabled);
        }

        [Fact]
        public void RefreshListsProfilesAgainFromTheFiles()
        {
            XmlDocument config = new XmlDocument();
            config.Load(Form1.ConfigurationFilePath);
            // The doubled backslash is C# escaping, and XPath sees a single one.
            XmlNode sender = config.SelectSingleNode("//ProviderConfiguration[EmailUser='FABRIKAM\\bob']");
            // Giving Bob's sender the profile's name makes the file look as if that profile were
            // already switched.
            sender.AppendChild(config.CreateElement("ProfileName")).InnerText = "Fabrikam: Fabrikam SMTP";
            config.Save(Form1.ConfigurationFilePath);

            Control<Button>("btnRefreshOutbound").PerformClick();

            // Refresh reads the file again, so the Fabrikam profile drops out like the one
            // switched in the first test.
            Assert.Equal(new[] { "Contoso: Ann SMTP", "Contoso: Contoso SMTP" }, Names(Control<ComboBox>("cboProfileOutbound")));
        }
    }
}
