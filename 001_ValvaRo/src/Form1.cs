/*
 * Lets an operator switch an email router profile from the standard SMTP or POP3 polling provider
 * to the Ralvovel provider, and manage the Ralvovel licence for each organisation. RefreshConfig
 * loads two files from the executable's folder: the binary deployment settings into config and the
 * XML agent configuration into xConfig. It then fills the profile lists from the enabled
 * deployments. Update rewrites the matching ProviderConfiguration nodes in the XML and saves them,
 * after which UpdateConfig reloads everything so converted profiles drop out of the lists. The
 * License tab queries each deployment's server for its organisation and reads or writes the
 * RALVOVELLicense elements of converted sender entries.
 */
using Microsoft.Crm.Tools.Email.Providers;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;

namespace ValvaRo
{
    public partial class Form1 : Form
    {
        #region Members
        /// <summary>
        /// Provider class names that Update searches for; a node only matches while it still
        /// carries one of these classes.
        /// </summary>
        private const string cSmtpClassName = "Microsoft.Crm.Tools.Email.Providers.SmtpPollingSendEmailProvider";
        private const string cPop3ClassName = "Microsoft.Crm.Tools.Email.Providers.Pop3PollingMailboxProvider";
        /// <summary>
        /// Replacement assembly and classes written into matched nodes; btnUpdateLicense_Click and
        /// TryGetLicense find converted senders by the sender class.
        /// </summary>
        private const string cRalvovelProviderName = "Ralvovel5EmailProvider.dll";
        private const string cRalvovelSenderClassName = "Ralvovel5EmailProvider.RalvovelSender";
        private const string cRalvovelReceiverClassName = "Ralvovel5EmailProvider.RalvovelReceiver";
        /// <summary>
        /// Both files are resolved next to the executing assembly by the two path properties below.
        /// </summary>
        private const string cConfigFileName = "Microsoft.Crm.Tools.EmailAgent.xml";
        private const string cConfigSettingsFileName = "Microsoft.Crm.Tools.EmailAgent.Configuration.bin";
        /// <summary>
        /// {0} receives the full path that was not found.
        /// </summary>
        private const string cErrorConfigPath = "Couldn't find: {0}\r\nEnsure this file is in the CRM Email Router Service folder.";

        /// <summary>
        /// In-memory copy of the XML configuration, shared by InConfig, Update and the licence
        /// handlers; several of them reload it from disk first, which discards any unsaved edits.
        /// </summary>
        private XmlDocument xConfig = new XmlDocument();
        /// <summary>
        /// Deserialized deployment settings; assigned only in RefreshConfig and read by
        /// GetAvailableProviders and GetOrganizations.
        /// </summary>
        private Microsoft.Crm.Tools.Email.Management.Configuration config;
        #endregion

        /// <summary>
        /// The wait cursor covers RefreshConfig, which may query each deployment's server before
        /// the form appears.
        /// </summary>
        public Form1()
        {
            Cursor.Current = Cursors.WaitCursor;
            InitializeComponent();
            RefreshConfig();
            Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// Path of the XML agent configuration; the form edits and saves this file.
        /// </summary>
        public static string ConfigurationFilePath
        {
            get
            {
                return
                    Path.Combine(
                        Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                        cConfigFileName);
            }
        }

        /// <summary>
        /// Path of the binary settings file that is passed to Configuration.Deserialize.
        /// </summary>
        public static string ConfigurationSettingsFilePath
        {
            get
            {
                return
                    Path.Combine(
                        Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                        cConfigSettingsFileName);
            }
        }

        /// <summary>
        /// Builds both profile lists from config, querying each server once per outbound-enabled
        /// recipient; the combos are cleared first and filled only after the loop, so an exception
        /// midway leaves them empty.
        /// </summary>
        private void GetAvailableProviders(string configurationFilePath)
        {
            ArrayList itemsOut = new ArrayList();
            ArrayList itemsIn = new ArrayList();

            this.cboProfileOutbound.Text = "";
            this.cboProfileOutbound.Items.Clear();
            this.cboProfileInbound.Text = "";
            this.cboProfileInbound.Items.Clear();

            string profileName = null;

            // Get the profiles defined in the servers
            foreach (Microsoft.Crm.Tools.Email.Management.Deployment deployment in config.Deployments)
            {
                // Disabled deployments contribute no profiles here, while GetOrganizations lists
                // every deployment.
                if (deployment.Enabled)
                {
                    Uri serverUri = deployment.CrmServerUri;
                    string[] uriSplit = serverUri.Segments;
                    string srvName = uriSplit[uriSplit.Length - 1] + ": ";

                    foreach (Microsoft.Crm.Tools.Email.Management.Recipient recipient in deployment.Recipients)
                    {
                        if (recipient.InboundEnabled)
                        {
                            // A recipient's own override profile takes precedence; the deployment
                            // default is used only when no override is set.
                            if (recipient.OverrideInboundProfile != null)
                            {
                                profileName = srvName + recipient.OverrideInboundProfile.Name;
                                // InConfig hides profiles whose name already appears as a
                                // ProfileName element, i.e. ones Update has already converted.
                                if (!itemsIn.Contains(profileName)
                                    && !InConfig(profileName))
                                {
                                    itemsIn.Add(new ItemProfile(
                                        profileName,
                                        deployment.Id,
                                        recipient.Id,
                                        recipient.IsUser,
                                        recipient.SpecifiedUserName));
                                }
                            }
                            else
                                if (deployment.DefaultInboundProfile != null)
                                {
                                    profileName = srvName + deployment.DefaultInboundProfile.Name;
                                    if (!itemsIn.Contains(profileName)
                                        && !InConfig(profileName))
                                    {
                                        itemsIn.Add(new ItemProfile(profileName, deployment.Id, recipient.SpecifiedUserName));
                                    }
                                }
                        }

                        // For outbound recipients, the licence is looked up on the server and
                        // attached to the item so that Update can write it.
                        if (recipient.OutboundEnabled)
                        {
                            // Get the license if present
                            // from the configuration file
                            CrmServiceClient CrmSvc = Microsoft.Crm.Tools.Email.Management.Deployment.GetCrmService(deployment);

                            XmlNode licenseNode = null;

                            // Fetches the configuration of plug-in steps whose plug-in type
                            // assembly name contains "ralvovel".
                            EntityCollection coll = CrmSvc.RetrieveMultiple(new FetchExpression(@"<fetch mapping=""logical"" no-lock=""true""><entity name=""sdkmessageprocessingstep""><attribute name=""configuration"" /><attribute name=""organizationid"" /><link-entity name=""plugintype"" from=""plugintypeid"" to=""plugintypeid""><filter><condition attribute=""assemblyname"" operator=""like"" value=""%ralvovel%"" /></filter></link-entity></entity></fetch>"));
                            
                            // Only the first returned step is read, and licenseNode is its first
                            // license element anywhere in that XML; with no step, the item gets no
                            // licence.
                            if (coll.Entities.Count > 0)
                            {
                                string ralvovelConfig = (string)coll[0]["configuration"];
                                XmlDocument xRalvovelSenderProviderConfig = new XmlDocument();
                                xRalvovelSenderProviderConfig.LoadXml(ralvovelConfig);
                                licenseNode = xRalvovelSenderProviderConfig.SelectSingleNode(@"//license");
                            }

                            if (recipient.OverrideOutboundProfile != null)
                            {
                                profileName = srvName + recipient.OverrideOutboundProfile.Name;
                                if (!itemsOut.Contains(profileName)
                                    && !InConfig(profileName))
                                {
                                    ItemProfile itemProfile = new ItemProfile(
                                        profileName,
                                        deployment.Id,
                                        recipient.Id,
                                        recipient.IsUser,
                                        recipient.SpecifiedUserName);

                                    // Update later writes RALVOVELLicense only when this licence
                                    // text is non-empty.
                                    if (licenseNode != null)
                                    {
                                        itemProfile.License = licenseNode.InnerText;
                                    }

                                    itemsOut.Add(itemProfile);
                                }
                            }
                            else
                                if (deployment.DefaultOutboundProfile != null)
                                {
                                    profileName = srvName + deployment.DefaultOutboundProfile.Name;
                                    if (!itemsOut.Contains(profileName)
                                        && !InConfig(profileName))
                                    {
                                        ItemProfile itemProfile = new ItemProfile(
                                            profileName,
                                            deployment.Id,
                                            recipient.SpecifiedUserName);

                                        if (licenseNode != null)
                                        {
                                            itemProfile.License = licenseNode.InnerText;
                                        }

                                        itemsOut.Add(itemProfile);
                                    }
                                }
                        }
                    }
                }
            }

            // Ordering comes from ItemProfile's own comparison, as ArrayList.Sort uses the items'
            // IComparable.
            itemsOut.Sort();
            itemsIn.Sort();

            foreach (ItemProfile itemOut in itemsOut)
                this.cboProfileOutbound.Items.Add(itemOut);
            foreach (ItemProfile itemIn in itemsIn)
                this.cboProfileInbound.Items.Add(itemIn);
        }

        /// <summary>
        /// True if any ProviderConfiguration in the loaded XML has a ProfileName child equal to the
        /// given name; the name is quoted through XPathLiteral so apostrophes cannot break the
        /// query.
        /// </summary>
        private bool InConfig(string profileName)
        {
            XmlNode node = xConfig.SelectSingleNode(
                string.Format(@"//ProviderConfiguration[ProfileName={0}]",
                XPathLiteral(profileName)));
            return (node != null);
        }

        /// <summary>
        /// Returns an XPath string literal for any text: it uses single quotes, then double quotes,
        /// and otherwise concat. For example, a'b"c becomes concat('a',"'",'b"c').
        /// </summary>
        private static string XPathLiteral(string value)
        {
            if (value == null)
                return "''";
            if (!value.Contains("'"))
                return "'" + value + "'";
            if (!value.Contains("\""))
                return "\"" + value + "\"";
            // Each apostrophe closes the current single-quoted piece, inserts a double-quoted
            // apostrophe and reopens a single-quoted piece.
            return "concat('" + value.Replace("'", "',\"'\",'") + "')";
        }

        // Update without going over an external process

        private void Update(string configurationFilePath)
        {
            // The direction comes from the tab caption; the caller relies on the matching combo
            // having a selection, which the enabled state of the Update buttons ensures.
            bool isOut = (this.tbDirection.SelectedTab.Text == "Outbound");
            ItemProfile itemProfile = isOut
                ? (ItemProfile)this.cboProfileOutbound.Items[this.cboProfileOutbound.SelectedIndex]
                : (ItemProfile)this.cboProfileInbound.Items[this.cboProfileInbound.SelectedIndex];

            // The file is reloaded so that edits start from what is on disk, not from the copy
            // loaded at refresh.
            xConfig.Load(configurationFilePath);
            // In the query below, "and" binds tighter than "or", so QueueId must match together
            // with EmailUser, while a UserId match alone is enough. For a default profile, "1=1"
            // makes every standard provider node of the deployment match.
            XmlElement xRoot = xConfig.DocumentElement;

            // for instance, if the selected profile is an User one
            // the condition contained between the parenthesys is:
            // @deploymentId='deploymentGuid' and ProviderClass = 'smtpClassName' and ((UserId ='UserId' or QueueId='UserId' and EmailUser='userName'))
            XmlNodeList xNodes = xRoot.SelectNodes(
                string.Format(@"//ProviderConfiguration[@deploymentId='{0}' and ProviderClass='{1}' and ((UserId='{2}' or QueueId='{2}' and EmailUser={4}) or {3})]/.",
                    itemProfile.DeploymentId.ToString(),
                    isOut ? cSmtpClassName : cPop3ClassName,
                    itemProfile.RecipientId,
                    itemProfile.IsDefault ? "1=1" : "1=0",
                    XPathLiteral(itemProfile.SpecifiedUserName)));

            // Modify the XML, replacing the standard provider assembly and class
            // with the RALVOVEL ones
            for (int i = 0; i < xNodes.Count; i++)
            {
                // Each matched node is converted and the whole file is saved once per node; with
                // no matches, nothing is written.
                XmlNode xNode = xNodes[i];
                
                // After this rewrite the node no longer carries the standard class, so a repeated
                // Update will not select it again.
                xNode.SelectSingleNode("ProviderAssembly").InnerText = cRalvovelProviderName;
                xNode.SelectSingleNode("ProviderClass").InnerText = isOut ? cRalvovelSenderClassName : cRalvovelReceiverClassName;

                // Add profile name
                AppendNode(ref xNode, @"ProfileName", itemProfile.Name);

                // Add Settings
                if (isOut)
                {
                    // Body type mapping: index 0 (HTML) gives False/False, index 1 (Multipart)
                    // gives True/False, index 2 (Plaintext) gives True/True.
                    AppendNode(ref xNode, @"PlainTextAlternative", this.cboBodyType.SelectedIndex > 0 ? "True" : "False");
                    AppendNode(ref xNode, @"PlainTextOnly", this.cboBodyType.SelectedIndex == 2 ? "True" : "False");

                    if (!String.IsNullOrEmpty(this.cboTxEncoding.Text))
                        AppendNode(ref xNode, @"TransferEncoding", this.cboTxEncoding.Text);
                    if (!String.IsNullOrEmpty(this.txtCertSign.Text))
                        AppendNode(ref xNode, @"SignCertificate", this.txtCertSign.Text);
                    if (!String.IsNullOrEmpty(this.txtCertEncrypt.Text))
                        AppendNode(ref xNode, @"EncryptCertificate", this.txtCertEncrypt.Text);
                    if (!String.IsNullOrEmpty(itemProfile.License))
                        AppendNode(ref xNode, @"RALVOVELLicense", itemProfile.License);
                    if (this.chkReplyTo.Checked)
                        AppendNode(ref xNode, @"UseReplyTo", "True");
                    if (this.chkVerp.Checked)
                        AppendNode(ref xNode, @"VerpSender", "True");
                    // Index 0 is "Default", for which no DSNOptions element is written; otherwise
                    // the item text, Always or Never, is written.
                    if (this.cboDelNotify.SelectedIndex != 0)
                        AppendNode(ref xNode, @"DSNOptions", this.cboDelNotify.Text);
                }
                else
                {
                    // Inbound options
                    if (this.chkPromoteCCBCC.Checked)
                        AppendNode(ref xNode, @"PromoteCCBCC", "True");
                    if (this.chkVerpDecode.Checked)
                        AppendNode(ref xNode, @"VerpDecode", "True");
                    if (this.chkTryMatch.Checked)
                        AppendNode(ref xNode, @"TryMatchOutgoing", "True");
                }

                // Set the update period to zero.
                XmlNode upNode = xConfig.DocumentElement.SelectSingleNode(@"//SystemConfiguration/ConfigUpdatePeriod");
                // ConfigUpdatePeriod is a single global node, so it is set again on every pass; if
                // the element is absent, nothing is added.
                if (upNode != null)
                {
                    upNode.InnerText = "0";
                }

                // Save this node entry
                xConfig.Save(configurationFilePath);
            }
        }

        /// <summary>
        /// Always appends a new child element with no namespace; an existing element of the same
        /// name is not replaced.
        /// </summary>
        private void AppendNode(ref XmlNode parent, string Name, string Text)
        {
            XmlNode xNode = parent.OwnerDocument.CreateNode(
                XmlNodeType.Element,
                Name,
                "");
            xNode.InnerText = Text;
            parent.AppendChild(xNode);
        }
        
        /// <summary>
        /// Reloads the configuration file from disk. This should only be done if the user specifies to
        /// reload or discard, as the current configuration file may have unsaved changes in it
        /// if coming from the wizard
        /// </summary>
        private void RefreshConfig()
        {
            // Any exception, including server query failures inside GetAvailableProviders, is
            // shown in a message box instead of being propagated.
            try
            {
                // Disable update button until a selection is made
                this.btnUpdateOutbound.Enabled = false;
                this.btnUpdateInbound.Enabled = false;

                // Load the main configuration
                string settingsFilePath = ConfigurationSettingsFilePath;
                string configurationFilePath = ConfigurationFilePath;

                // If the settings file is missing, config keeps whatever value it had before.
                if (File.Exists(settingsFilePath))
                {
                    config = Microsoft.Crm.Tools.Email.Management.Configuration.Deserialize(settingsFilePath);
                }
                else
                {
                    MessageBox.Show(
                        string.Format(cErrorConfigPath, settingsFilePath));
                }

                // The XML must be loaded before GetAvailableProviders, because InConfig queries
                // xConfig.
                if (File.Exists(configurationFilePath))
                {
                    xConfig.Load(configurationFilePath);
                    GetAvailableProviders(configurationFilePath);

                    // Set default values where needed
                    this.cboBodyType.SelectedIndex = 1;
                    // Defaults are Multipart body, QuotedPrintable and Default notification; they
                    // are set only when the XML file exists.
                    this.cboTxEncoding.SelectedIndex = 0;
                    this.cboDelNotify.SelectedIndex = 0;
                }
                else
                {
                    MessageBox.Show(
                        string.Format(cErrorConfigPath, configurationFilePath));
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }

        }

        /// <summary>
        /// Shared click handler for both Update buttons; Update decides the direction from the
        /// selected tab.
        /// </summary>
        private void UpdateConfig(object sender, System.EventArgs e)
        {
            Cursor.Current = Cursors.WaitCursor;

            this.btnUpdateOutbound.Enabled = false;
            this.btnUpdateInbound.Enabled = false;

            Update(ConfigurationFilePath);

            Application.DoEvents();

            // Rebuilding the lists after saving removes the converted profile, because InConfig
            // now finds its ProfileName.
            RefreshConfig();

            Cursor.Current = Cursors.Default;
        }

        private void btnRefreshOutbound_Click(object sender, System.EventArgs e)
        {
            RefreshConfig();
        }

        private void btnRefreshInbound_Click(object sender, System.EventArgs e)
        {
            RefreshConfig();
        }

        /// <summary>
        /// Shared by both profile combos; each Update button is enabled only while its own combo
        /// has a selection.
        /// </summary>
        private void cboProfile_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            this.btnUpdateOutbound.Enabled = (this.cboProfileOutbound.SelectedItem != null);
            this.btnUpdateInbound.Enabled = (this.cboProfileInbound.SelectedItem != null);
        }

        /// <summary>
        /// Every switch to a profile tab reloads both files and requeries the servers; the License
        /// tab loads organisations instead.
        /// </summary>
        private void tbDirection_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            if (tbDirection.SelectedTab.Text == "License")
            {
                GetOrganizations();
            }
            else
            {
                RefreshConfig();
            }
        }

        /// <summary>
        /// Adds one ItemOrganization per deployment in config, whether or not it is enabled, using
        /// that deployment's server.
        /// </summary>
        private void GetOrganizations()
        {
            cboOrganization.Items.Clear();
            this.txtLicense.Text = string.Empty;
            this.txtOrgId.Text = string.Empty;
            // The tab control is locked, and DoEvents lets the disabled state and cursor repaint
            // before the blocking server calls.
            this.tbDirection.Enabled = false;
            Application.DoEvents();
            Cursor.Current = Cursors.WaitCursor;
            Application.DoEvents();

            // A failing load or CRM call still unlocks the tabs.
            try
            {
                xConfig.Load(ConfigurationFilePath);

                foreach (Microsoft.Crm.Tools.Email.Management.Deployment deployment in config.Deployments)
                {
                    CrmServiceClient CrmSvc = Microsoft.Crm.Tools.Email.Management.Deployment.GetCrmService(deployment);

                    // The WhoAmI response supplies the organisation id of the connected server.
                    Guid organizationId = ((Guid)CrmSvc.Execute(new OrganizationRequest("WhoAmI")).Results["OrganizationId"]);

                    // The name comes from the first organisation record matching that id; if none
                    // is returned, indexing [0] throws.
                    Entity org = CrmSvc.RetrieveMultiple(new QueryByAttribute()
                    {
                        EntityName = "organization",
                        Attributes =
                        {
                            "organizationid"
                        },
                        ColumnSet = new ColumnSet("name"),
                        Values =
                        {
                            organizationId
                        }
                    })[0];

                    ItemOrganization itemOrg = new ItemOrganization(
                        org["name"].ToString(),
                        organizationId,
                        deployment.Id);

                    cboOrganization.Items.Add(itemOrg);
                }
            }
            finally
            {
                this.tbDirection.Enabled = true;
                Cursor.Current = Cursors.Default;
            }
        }

        private static readonly string xpathRalvovelSenderProvider = String.Format(@"//ProviderConfiguration[@deploymentId='{0}' and ProviderClass='{1}']", "{0}", cRalvovelSenderClassName);
        /// <summary>
        /// This must be declared after the field above, because static initializers run in textual
        /// order.
        /// </summary>
        private static readonly string xpathRalvovelLicense = xpathRalvovelSenderProvider + @"/RALVOVELLicense";

        /// <summary>
        /// Writes the typed licence into every converted sender entry of the selected deployment,
        /// creating the element where missing, then saves the file.
        /// </summary>
        private void btnUpdateLicense_Click(object sender, EventArgs e)
        {
            if (cboOrganization.SelectedItem == null)
                return;

            Guid guid = ((ItemOrganization)cboOrganization.SelectedItem).DeploymentId;
            // The copy in memory is the one TryGetLicense loaded when the organisation was
            // selected; it is not reloaded here.
            XmlNodeList ralvovelSenderNodes = xConfig.SelectNodes(
                string.Format(xpathRalvovelSenderProvider,
                    guid));

            XmlNode licenseNode;

            foreach(XmlNode ralvovelSender in ralvovelSenderNodes)
            {
                licenseNode = ralvovelSender.SelectSingleNode(@"RALVOVELLicense");

                // Add a License Node if it's missing
                if (licenseNode == null)
                {
                    licenseNode = ralvovelSender.AppendChild(ralvovelSender.OwnerDocument.CreateElement("RALVOVELLicense"));
                }

                licenseNode.InnerText = txtLicense.Text;
            }

            // Save the updated config
            xConfig.Save(ConfigurationFilePath);
        }

        /// <summary>
        /// Also runs when code sets the text, so clearing it in GetOrganizations disables the
        /// button.
        /// </summary>
        private void txtLicense_TextChanged(object sender, EventArgs e)
        {
            int len = txtLicense.Text.Length;

            // Valid license has 8 or 9 chars
            btnUpdateLicense.Enabled = ((len == 8) || (len == 9));
        }

        private void cboOrganization_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The list is a DropDownList filled only with ItemOrganization items, so the cast
            // holds whenever an item is selected. While the list is cleared none is.
            ItemOrganization itemOrg = (ItemOrganization)cboOrganization.SelectedItem;
            if (itemOrg == null)
                return;

            txtOrgId.Text = itemOrg.OrganizationId.ToString();
            // Assigning the text fires txtLicense_TextChanged, which re-evaluates the button for
            // the loaded licence.
            txtLicense.Text = TryGetLicense(itemOrg.DeploymentId);
        }

        /// <summary>
        /// Reloads the XML and returns the licence for the deployment, or an empty string when
        /// there is none.
        /// </summary>
        private string TryGetLicense(Guid deploymentId)
        {
            // License not found reset to empty
            string licenseText = string.Empty;

            // Check the latest license
            xConfig.Load(ConfigurationFilePath);
            // Only the first RALVOVELLicense under a sender of this deployment is read. An empty
            // element counts as no licence.
            XmlNode licenseNode = xConfig.SelectSingleNode(
                string.Format(xpathRalvovelLicense,
                    deploymentId));

            // If we found something
            if ((licenseNode != null) && (licenseNode.InnerText != string.Empty))
            {
                // For example, an element holding an eight-character key returns it and enables
                // the Update button through the text change.
                licenseText = licenseNode.InnerText;
            }

            // return the license, wherever it came from
            return licenseText;
        }
    }
}
