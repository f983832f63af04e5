// Stand-in for the CRM E-mail Router's configuration library (namespace
// Microsoft.Crm.Tools.Email.Management), which can't be had here: only the members the project
// calls. Deserialize reads the stand-in's own plain XML (XmlSerializer), not the router's format.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Microsoft.Crm.Tools.Email.Providers;

namespace Microsoft.Crm.Tools.Email.Management
{
    public class Configuration
    {
        public List<Deployment> Deployments = new List<Deployment>();

        public static Configuration Deserialize(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            {
                return (Configuration)new XmlSerializer(typeof(Configuration)).Deserialize(stream);
            }
        }
    }

    public class Deployment
    {
        public Guid Id;
        public bool Enabled;

        [XmlElement("CrmServerUri")]
        public string CrmServerUrl;

        public List<Recipient> Recipients = new List<Recipient>();
        public Profile DefaultInboundProfile;
        public Profile DefaultOutboundProfile;

        [XmlIgnore]
        public Uri CrmServerUri
        {
            get { return new Uri(CrmServerUrl); }
        }

        public static CrmServiceClient GetCrmService(Deployment deployment)
        {
            return new CrmServiceClient(deployment.CrmServerUri);
        }
    }

    public class Recipient
    {
        public Guid Id;
        public bool IsUser;
        public string SpecifiedUserName;
        public bool InboundEnabled;
        public bool OutboundEnabled;
        public Profile OverrideInboundProfile;
        public Profile OverrideOutboundProfile;
    }

    public class Profile
    {
        public string Name;
    }
}
