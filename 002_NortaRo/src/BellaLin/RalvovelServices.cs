using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Caching;
using System.Xml;
using System.Xml.XPath;

using Microsoft.Crm.Tools.Email.Providers;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace BellaLin
{
	/// <summary>
	/// CRM access, caching, localization and template markup shared by the site's pages and handlers.
	/// </summary>
	public static class RalvovelServices
	{
		public enum CacheDependencyType
		{
			None,
			Template
		}

		// data field {!entity:attribute;default}
		private static readonly Regex dataFieldPattern = new Regex(@"\{!([^:;}]+):([^;}/]+)[^;}]*;([^}]*)\}", RegexOptions.Compiled);

		private static readonly string[] recipientTypes = { "contact", "account", "lead" };

		public static IOrganizationService GetIOrganizationService(string orgName)
		{
			string serverUrl = ConfigHelper.Get("ServerUrl").Replace("/mscrmservices", String.Empty).TrimEnd('/');
			return new CrmServiceClient(new Uri(serverUrl + "/" + orgName));
		}

		/// <summary>
		/// The org token o that handler links carry.
		/// </summary>
		public static string Encode(string orgName)
		{
			return Helper.UrlEncode(orgName);
		}

		public static void addCacheObject(string key, object value)
		{
			addCacheObject(key, value, CacheDependencyType.None);
		}

		/// <summary>
		/// Templates expire after 10 minutes, everything else after 60.
		/// </summary>
		public static void addCacheObject(string key, object value, CacheDependencyType dependency)
		{
			int minutes = dependency == CacheDependencyType.Template ? 10 : 60;
			HttpRuntime.Cache.Insert(key, value, null, DateTime.UtcNow.AddMinutes(minutes), Cache.NoSlidingExpiration);
		}

		/// <summary>
		/// "contact", "account" or "lead": the first that holds a record with that id; null when none does.
		/// </summary>
		public static string GetRecipientType(string id, IOrganizationService svc)
		{
			Guid recipientId = new Guid(id);
			foreach (string type in recipientTypes)
			{
				try
				{
					svc.Retrieve(type, recipientId, new ColumnSet(false));
					return type;
				}
				catch (FaultException<OrganizationServiceFault>)
				{
				}
			}
			return null;
		}

		/// <summary>
		/// The organization's ralvovel_configuration entries by name.
		/// </summary>
		public static Dictionary<string, string> GetConfig(IOrganizationService svc, string o)
		{
			string cacheKey = String.Format("ralvovel_config_{0}", o);
			Dictionary<string, string> cfg = (Dictionary<string, string>)HttpRuntime.Cache[cacheKey];

			if (cfg == null)
			{
				cfg = new Dictionary<string, string>();
				EntityCollection entries = svc.RetrieveMultiple(new FetchExpression(@"<fetch mapping=""logical""><entity name=""ralvovel_configuration""><attribute name=""ralvovel_name"" /><attribute name=""ralvovel_value"" /></entity></fetch>"));
				foreach (Entity entry in entries.Entities)
				{
					cfg[(string)entry["ralvovel_name"]] = entry.Contains("ralvovel_value") ? (string)entry["ralvovel_value"] : String.Empty;
				}

				addCacheObject(cacheKey, cfg);
			}

			return cfg;
		}

		/// <summary>
		/// The first node of xml that xpath selects, or null.
		/// </summary>
		public static XPathNavigator getNode(string xml, string xpath)
		{
			return new XPathDocument(new StringReader(xml)).CreateNavigator().SelectSingleNode(xpath);
		}

		/// <summary>
		/// Metadata of the attribute that a field name "entity:attribute/..." names.
		/// </summary>
		public static AttributeMetadata getAttributeMetadata(string field, IOrganizationService svc)
		{
			string[] parts = field.Split('/')[0].Split(':');
			string cacheKey = String.Format("ralvovel_attribute_{0}:{1}", parts[0], parts[1]);
			AttributeMetadata metadata = (AttributeMetadata)HttpRuntime.Cache[cacheKey];

			if (metadata == null)
			{
				RetrieveAttributeRequest request = new RetrieveAttributeRequest();
				request.EntityLogicalName = parts[0];
				request.LogicalName = parts[1];
				metadata = ((RetrieveAttributeResponse)svc.Execute(request)).AttributeMetadata;

				addCacheObject(cacheKey, metadata);
			}

			return metadata;
		}

		/// <summary>
		/// "domain\user:password" as a credential; empty gives the process's own credentials.
		/// </summary>
		public static ICredentials GetUserLogonCredentials(string logon)
		{
			if (String.IsNullOrEmpty(logon))
				return CredentialCache.DefaultNetworkCredentials;

			int colon = logon.IndexOf(':');
			string user = colon < 0 ? logon : logon.Substring(0, colon);
			string password = colon < 0 ? String.Empty : logon.Substring(colon + 1);
			int slash = user.IndexOf('\\');
			return slash < 0
				? new NetworkCredential(user, password)
				: new NetworkCredential(user.Substring(slash + 1), password, user.Substring(0, slash));
		}

		/// <summary>
		/// The text of element name in localizationsPath/lang.xml; the path may be a URL.
		/// </summary>
		public static string getLabel(string name, string lang, string localizationsPath, ICredentials credentials)
		{
			string cacheKey = String.Format("ralvovel_label_{0}_{1}", lang, name);
			string label = (string)HttpRuntime.Cache[cacheKey];

			if (label == null)
			{
				XmlUrlResolver resolver = new XmlUrlResolver();
				resolver.Credentials = credentials;
				XmlReaderSettings settings = new XmlReaderSettings();
				settings.XmlResolver = resolver;

				XmlDocument doc = new XmlDocument();
				using (XmlReader reader = XmlReader.Create(localizationsPath.TrimEnd('/', '\\') + "/" + lang + ".xml", settings))
				{
					doc.Load(reader);
				}
				label = doc.DocumentElement.SelectSingleNode(name).InnerText;

				addCacheObject(cacheKey, label);
			}

			return label;
		}

		/// <summary>
		/// Fills the data fields {!entity:attribute;default} with the recipient r's values (the
		/// default where entity is not r's type), and $$$link$$$ with this recipient's link to the
		/// handler. bUpdatable becomes false when no data field is of r's type.
		/// </summary>
		public static string renderRalvovelMarkup(string tmpl, string e, string u, string r, string lang, ref bool bUpdatable, string o, IOrganizationService svc, string encorg, string trackUrl)
		{
			string recType = GetRecipientType(r, svc);
			CultureInfo culture = new CultureInfo(int.Parse(lang));
			List<Match> fields = dataFieldPattern.Matches(tmpl).Cast<Match>().Where(m => m.Groups[1].Value == recType).ToList();

			if (fields.Count == 0)
				bUpdatable = false;

			Entity recipient = fields.Count == 0 ? null
				: svc.Retrieve(recType, new Guid(r), new ColumnSet(fields.Select(m => m.Groups[2].Value).Distinct().ToArray()));

			tmpl = dataFieldPattern.Replace(tmpl, m =>
			{
				object value = (recipient != null && m.Groups[1].Value == recType && recipient.Contains(m.Groups[2].Value))
					? recipient[m.Groups[2].Value]
					: null;

				if (value is EntityReference)
					value = ((EntityReference)value).Name;
				else if (value is OptionSetValue)
					value = ((OptionSetValue)value).Value;
				else if (value is Money)
					value = ((Money)value).Value;
				else if (value is bool)
					value = (bool)value ? 1 : 0;

				return HttpUtility.HtmlEncode(value == null ? m.Groups[3].Value : Convert.ToString(value, culture));
			});

			return tmpl.Replace("$$$link$$$", String.Format("{0}?e={1}&u={2}&r={3}&o={4}", trackUrl, e, u, r, encorg));
		}
	}
}
