/*
 * Serves the tracking links embedded in CRM emails: the query string, and for POST requests the
 * form body, are parsed into one parameter dictionary, and ProcessRequest dispatches on which keys
 * are present. The branches are profile update (pu), profile form (p), subscription update (ml),
 * subscription form (m), or open tracking when there is no link id. makeEClick then records a
 * click record for every request, and the handler either redirects to a link or image URL or
 * writes an HTML page. Pages are built by mergeTemplate, which loads a CRM template, runs it
 * through a cached XSLT and merges labels and markup into its {0} placeholder. Encoded org names,
 * link URLs, list types, templates and the XSLT are kept in HttpRuntime.Cache, while mapPath is a
 * static set at the start of each request. Any exception sends the browser to the configured error
 * URL.
 */
namespace NortaRo
{
	using System;
	using System.IO;
	using System.Net;
	using System.Web;
	using System.Xml;
	using System.Xml.Xsl;
	using System.Xml.XPath;
	using System.Text;
	using System.Text.RegularExpressions;
	using System.Collections.Generic;

	using System.ServiceModel;
	using System.ServiceModel.Security;
 	using System.ServiceModel.Description;

	using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Client;
	using Microsoft.Xrm.Sdk.Metadata;
	using Microsoft.Xrm.Sdk.Messages;
	using Microsoft.Xrm.Sdk.Query;
	using Microsoft.Xrm.Sdk.WebServiceClient;

	using BellaLin;
	using Microsoft.Crm.Sdk.Messages;
	using System.Security.Principal;

	/// <summary>
	/// RALVOVEL Email Tracking Service.
	/// 
	/// Handles tracking requests, unsubscribe requests and template preview requests.
	/// </summary>
	public partial class elink : IHttpHandler 
	{

		
		/// <summary>
		/// Read from configuration once, when the type is initialized. NetCreds is handed to
		/// GetUserLogonCredentials whenever a localized label is looked up.
		/// </summary>
		private static string NetCreds = ConfigHelper.Get("NetworkCredential");
		private static string AdminGUID = ConfigHelper.Get("AdminGUID");

		/// <summary>
		/// Only the host of this URL is used, to tell requests coming from inside CRM apart from
		/// recipient clicks.
		/// </summary>
		private static string serverUrl = ConfigHelper.Get("ServerUrl").Replace("/mscrmservices", String.Empty);
		/// <summary>
		/// Redirect target for any exception raised while handling a request.
		/// </summary>
		private static string errorRedirect = ConfigHelper.Get("LinkErrorUrl");
		/// <summary>
		/// Default redirect, used when the request carries no link id whose click URL could replace
		/// it.
		/// </summary>
		private static string defaultImage = ConfigHelper.Get("ImageUrl");
		
		/// <summary>
		/// Static, so every request shares it; ProcessRequest assigns it before getXslTemplate or
		/// the localizations path need it.
		/// </summary>
		private static string mapPath;

		// CDATA extraction pattern
		private static readonly Regex xsubjPattern = new Regex(
			@"<template><text><!\[CDATA\[(.*)\]\]></text></template>",
			RegexOptions.Compiled);

		// style extraction pattern
		private static readonly Regex stylePattern = new Regex(
			@"(<style[^>]*>[^<]*</style>)",
			RegexOptions.IgnoreCase | RegexOptions.Compiled);

    	/// <summary>
    	/// Builds the analytics pixel URL: account (utmac), a random number (utmn), the referrer or
    	/// "-" when absent (utmr), the request path and query (utmp) and guid=ON. With pixel "px"
    	/// and account "A" the result starts "px?utmac=A&amp;amp;utmn=…".
    	/// </summary>
    	private string GoogleAnalyticsGetImageUrl(HttpRequest Request, string GaAccount, string GaPixel) {

		var url = new StringBuilder();
		url.Append(GaPixel + "?");
		url.Append("utmac="      + GaAccount);
		
		//random number to prevent browser caching 
		var r = new Random();
		// Random yields a value from 0 up to Int32.MaxValue - 1, so each pixel URL differs.
		url.Append("&utmn="      + r.Next(Int32.MaxValue));
		
		string referer = "-";
		if (Request.UrlReferrer != null && Request.UrlReferrer.ToString() != "")
			referer = Request.UrlReferrer.ToString();
		
		// The referrer and path are URL-encoded because they can contain & and = themselves.
		url.Append("&utmr="      + HttpUtility.UrlEncode(referer));
		
		if (HttpContext.Current.Request.Url != null) {
			url.Append("&utmp=" + HttpUtility.UrlEncode(Request.Url.PathAndQuery));
		}

		url.Append("&guid="      + "ON");
	 
		// Every & becomes &amp; because ProcessRequest places the result inside an HTML src
		// attribute.
		return url.ToString().Replace("&", "&amp;");
	  }

		/// <summary>
		/// Encodes the org name once and keeps it in the cache under a per-org key; a null or empty
		/// cached value counts as a miss and is recomputed.
		/// </summary>
		private static string getCachedEncorg(string orgname)
		{
			string cacheKey = String.Format("ralvovel_Enc_{0}", orgname);
			string encorg = (string)HttpRuntime.Cache[cacheKey];

			if (String.IsNullOrEmpty(encorg))
			{
				encorg = RalvovelServices.Encode(orgname);
				RalvovelServices.addCacheObject(cacheKey, encorg);
			}

			return encorg;
		}

		/// <summary>
		/// Splits on &amp; and then on =, adding each name/value pair to qParms, which is created
		/// if null. The first occurrence of a name wins, so the query string, parsed before the
		/// POST body, takes precedence. Segments with no = are skipped, and values are not
		/// URL-decoded here. Example: "a=1&amp;a=2&amp;b&amp;c=x=y" gives a=1 and c=x.
		/// </summary>
		private static void parseQuerystring(string qstr, ref Dictionary<string, string> qParms)
		{
			string[] pairs = qstr.Split('&');

			const char SEP = '=';
			string[] nv = null;

			if(qParms == null) qParms = new Dictionary<string, string>();

			for(int i = 0; i < pairs.Length; i++) 
			{ 
				if(!pairs[i].Equals(string.Empty))
				{
					nv = pairs[i].Split(SEP);

					// nv[1] stops at a second =, and ContainsKey keeps the earlier value for a
					// repeated name.
					if(nv.Length > 1 && !qParms.ContainsKey(nv[0]))
					{
						qParms.Add(nv[0] ,nv[1]);
					}
				}
			} // for i
		} // parseQuerystring


  /// <summary>
  /// Records an open. It reloads the email through the ref parameter, which also leaves emd with
  /// enough attributes for makeEClick to skip its own retrieve. It then increments the read count
  /// (starting at 1 when absent; 3 becomes 4), stamps the last read time in UTC and saves the
  /// email. Finally it rolls the numbers up to the bulk email record.
  /// </summary>
  private static void updateLastRead(ref Entity emd, IOrganizationService svc)
  {
   int reads = 1;
   DateTime rt = DateTime.UtcNow;
     
   emd = svc.Retrieve("email", emd.Id, 
    new ColumnSet("ralvovel_readcount", "ralvovel_lastread", "to", "regardingobjectid", "ownerid", "subject"));

   // CRM returns no attribute for a null value, so a missing ralvovel_readcount means the email
   // was never read.
   if (emd.Attributes.Contains("ralvovel_readcount")){
     reads = (int) emd.Attributes["ralvovel_readcount"];
     emd.Attributes["ralvovel_readcount"] = reads + 1;
    }
   else
    emd.Attributes.Add("ralvovel_readcount", reads);
    
   if (emd.Attributes.Contains("ralvovel_lastread"))
     emd.Attributes["ralvovel_lastread"] = rt;
   else
     emd.Attributes.Add("ralvovel_lastread", rt);
       
   svc.Update(emd);
   
   // Finds every email created by the same bulk operation as this one (bol1 matches this email's
   // id) that has a last read time, newest first, joined to the ralvovel_bulkemail record of that
   // operation.
   EntityCollection readEmails = svc.RetrieveMultiple(new FetchExpression(
         String.Format(@"<fetch mapping=""logical"" distinct=""true"" version=""1.0"" no-lock=""true"">
                            <entity name=""email"">
                              <attribute name=""ralvovel_lastread"" />
                              <order attribute=""ralvovel_lastread"" descending=""true"" />
                              <filter>
                                <condition attribute=""ralvovel_lastread"" operator=""not-null"" />
                              </filter>
                              <link-entity name=""bulkoperationlog"" from=""createdobjectid"" to=""activityid"" alias=""bol"">
                                <link-entity name=""bulkoperationlog"" from=""bulkoperationid"" to=""bulkoperationid"" alias=""bol1"">
                                  <filter>
                                    <condition attribute=""createdobjectid"" operator=""eq"" value=""{0}"" />
                                  </filter>
                                </link-entity>
                                <link-entity name=""ralvovel_bulkemail"" from=""ralvovel_bulkoperationid"" to=""bulkoperationid"" alias=""be"">
                                  <attribute name=""ralvovel_bulkemailid"" />
                                </link-entity>
                              </link-entity>
                            </entity>
                          </fetch>",emd.Id.ToString())));
     
   // Entities[0] is the most recent read because of the descending order. Count is the number of
   // read emails in the bulk operation, not the number of reads.
   if (readEmails.Entities.Count > 0) {
     Entity bulkEmail = new Entity("ralvovel_bulkemail");
     // Attributes from a link-entity come back as AliasedValue under "alias.attribute".
     bulkEmail.Id = (Guid)((readEmails.Entities[0]["be.ralvovel_bulkemailid"]) as AliasedValue).Value;
     bulkEmail["ralvovel_lastread"] = readEmails.Entities[0]["ralvovel_lastread"];
     bulkEmail["ralvovel_readcount"] = readEmails.Entities.Count;
     
     svc.Update(bulkEmail);
   }

  }

		/// <summary>
		/// Resolves a link id to its click URL, cached per id. A malformed id makes new Guid throw,
		/// which ProcessRequest turns into the error redirect.
		/// </summary>
		private static void setLinkRedirect(string elid, ref string redir, IOrganizationService svc)
		{
			string cacheKey = String.Format("ralvovel_elink_{0}", elid);

			string _redir = (string)HttpRuntime.Cache[cacheKey];

			if(!String.IsNullOrEmpty(_redir)){
				redir = _redir;
				return;
			}

			Entity ent = svc.Retrieve("ralvovel_emaillink", new Guid(elid), new ColumnSet("ralvovel_clickurl"));
			
			redir = (string)ent.Attributes["ralvovel_clickurl"];
			
			// Cache it
			RalvovelServices.addCacheObject(cacheKey, redir);
		}

		/// <summary>
		/// Resolves any link redirect and, unless the request comes from inside CRM, creates a
		/// ralvovel_emailclick record. It fills the recipient, link, template name, click type,
		/// user agent, unsubscribe response and bulk email on that record. Afterwards it may queue
		/// a workflow job and set a client type parsed from the user agent.
		/// </summary>
		private static void makeEClick(Dictionary<string, string> qParms, bool incrm, Entity emd, ref string redir, IOrganizationService svc)
		{
			int clickType = 0;
			Guid bulk = new Guid();

			// Loads the email only when updateLastRead has not already done so.
			if (emd.Attributes.Count < 2) emd = svc.Retrieve("email", emd.Id, new ColumnSet("ralvovel_readcount", "ralvovel_lastread", "to", "regardingobjectid", "ownerid", "subject"));

			AttributeCollection attributes = new AttributeCollection();

			if(qParms.ContainsKey("l"))
			{
				setLinkRedirect(qParms["l"], ref redir, svc);
				
				// $$$campaign$$$ becomes the regarding record's name when its logical name is a
				// substring of "bulkoperationcampaignactivity" (e.g. "campaignactivity"),
				// otherwise "Bulk E-mail".
				if (redir.Contains("$$$campaign$$$") && emd.Contains("regardingobjectid"))
				{
					EntityReference aid = (EntityReference)emd["regardingobjectid"];
					string cn = "bulkoperationcampaignactivity".Contains(aid.LogicalName) ? aid.Name : "Bulk E-mail";
					redir = redir.Replace("$$$campaign$$$", cn);
				} 
			}

			if (!incrm)
			{
				// Updates/process
				if (qParms.ContainsKey("r"))
				{
					// The recipient comes from the first "to" party. Only when that party has no
					// partyid is a reference built from r, typed by GetRecipientType.
					var recvid = qParms["r"];

					var to = ((EntityCollection)emd.Attributes["to"])[0];
					EntityReference recipient = to.Contains("partyid") ? (EntityReference)to.Attributes["partyid"] : new EntityReference(RalvovelServices.GetRecipientType(recvid, svc), new Guid(recvid));
					EntityReference regarding = emd.GetAttributeValue<EntityReference>("regardingobjectid");

					attributes.Add("ownerid", emd.Attributes["ownerid"]);
					attributes.Add("ralvovel_name", emd.Attributes["subject"]);
					// The attribute name follows the recipient's entity, e.g. contact gives
					// ralvovel_contactid.
					attributes.Add(String.Format("ralvovel_{0}id", recipient.LogicalName), recipient);
					attributes.Add("ralvovel_email", emd.Id.ToString());
					if (regarding != null && regarding.LogicalName == "campaignactivity") attributes.Add("ralvovel_campaignactivityid", regarding); 
				}

				// This doesn't happen with the preview mode for urls embedded in templates.
				// In that mode we just make an empty row to actually get the redirect.
				if(qParms.ContainsKey("l"))
				{
					attributes.Add("ralvovel_emaillinkid", new EntityReference("ralvovel_emaillink", new Guid(qParms["l"])));
					clickType = (int)ClickType.Link;
					attributes.Add("ralvovel_clicktype", new OptionSetValue(clickType));
				}

				// This doesn't happen with the preview mode for urls embedded in templates.
				// In that mode we just make an empty row to actually get the redirect.
				if(qParms.ContainsKey("tn"))
				{ 
					// tn has the form "name [x]", set by mergeTemplate earlier in the same
					// request. The text between the last [ and the final character picks the click
					// type: "Welcome [pu]" gives sp = 8 and Substring(9, 2) = "pu".
					string tn = qParms["tn"];

					int sp = tn.LastIndexOf("[");

					switch(tn.Substring(sp + 1, tn.Length - sp - 2))
					{
						case "p" :
							clickType = (int)ClickType.Prev;
							break;
						case "pu" :
							clickType = (int)ClickType.PrevUpdate;
							break;
						case "s":
							clickType = (int)ClickType.Subscribe;
							break;
						case "su":
							clickType = (int)ClickType.SubUpdate;
							break;
						default:
							break;
					}

					// The full template name, suffix included, is stored whether or not the suffix
					// matched a click type.
					attributes.Add("ralvovel_templatename", tn);

					if(clickType > 0)
						attributes.Add("ralvovel_clicktype", new OptionSetValue(clickType));
				}

				var ent = new Entity("ralvovel_emailclick");
				// While clickType is still 0 (no link and no recognized suffix), the click is
				// recorded as an open.
				if(clickType == 0)
				{
					clickType = (int)ClickType.Open;
					attributes.Add("ralvovel_clicktype", new OptionSetValue(clickType));
				}

				if(qParms.ContainsKey("ua"))
				{
					// Decoded in place, so the later user agent regex sees the decoded text.
					qParms["ua"] = HttpUtility.UrlDecode(qParms["ua"]);
					attributes.Add("ralvovel_useragent", qParms["ua"]);
				}

				if(qParms.ContainsKey("e"))
				{
					attributes.Add("ralvovel_emailid", new EntityReference("email", emd.Id));

					if(qParms.ContainsKey("un"))
					{
						// "un" is added by ProcessRequest when a profile update turned donotsendmm
						// on.
						attributes.Add("ralvovel_responsetype", new OptionSetValue((int)ResponseType.UnsubRq));
					}
					// We only track email click and bulk emails.
					// Kludge: scan for bulk email relating to this email id. :-((
					var bulkEmails = svc.RetrieveMultiple(new FetchExpression(
          String.Format(@"<fetch mapping=""logical"" version = ""1.0"" no-lock=""true"">
                            <entity name=""ralvovel_bulkemail"">
                              <attribute name = ""ralvovel_bulkemailid"" />
                              <link-entity name=""bulkoperationlog"" from=""bulkoperationid"" to=""ralvovel_bulkoperationid"">
                                <link-entity name=""email"" from=""activityid"" to=""createdobjectid"">
                                  <filter>
                                    <condition attribute=""activityid"" operator=""eq"" value=""{0}"" />
                                  </filter>
                                </link-entity>
                              </link-entity>
                            </entity>
                          </fetch>",emd.Id)));
          
					if(bulkEmails.Entities.Count > 0) {
						bulk = bulkEmails.Entities[0].Id;
						attributes.Add("ralvovel_bulkemailid", new EntityReference("ralvovel_bulkemail", bulk));
					}
				}

				ent.Attributes = attributes;

				ent.Id = svc.Create(ent);

       // With a bulk email found, a workflow job is created, a connection links the job to the
       // bulk email, and then the job is flagged as connected. The job must exist before the
       // connection can reference its id.
       bool clickUpdated = false;
       if (bulk != Guid.Empty) { 
         Entity job = new Entity("ralvovel_workflowjob");
         job["ralvovel_jobtype"] = new OptionSetValue(6);
         Guid jobId = svc.Create(job);  
         Entity connection = new Entity("connection");
         connection["record1id"] = new EntityReference("ralvovel_workflowjob", jobId);
         connection["record2id"] = new EntityReference("ralvovel_bulkemail", bulk);
         svc.Create(connection);
         job["ralvovel_connected"] = true;
         job.Id = jobId;
         svc.Update(job);
       }

				// update the useragent, if one is specified 
				Dictionary<string, string> cfg = RalvovelServices.GetConfig(svc, qParms["o"]); 
				if (cfg.ContainsKey("uaformat") && !String.IsNullOrWhiteSpace(cfg["uaformat"]))
				{
					try
					{
						// set the value of the client type attribute
						var regex = new Regex(cfg["uaformat"], RegexOptions.IgnoreCase);
						var matched = regex.Matches(ent["ralvovel_useragent"].ToString());
						string csv = String.Empty;

						foreach (Match m in matched)
						{
							GroupCollection groups = m.Groups;
							// Group 0 is the whole match, so the scan starts at 1. Unnamed groups
							// report their number as the name.
							for (int i = 1; i < groups.Count; i++)
							{
								Group currGrp = groups[i];
								if (currGrp.Success)
								{
									csv += String.Format("{0} ", regex.GroupNameFromNumber(i));
									break;
								} 
							}
						}

						if (!String.IsNullOrWhiteSpace(csv))
						{
							ent["ralvovel_recipientclienttype"] = csv;
							clickUpdated = true;
						}
					}
					catch { }
				}

				// The second write happens only when a client type was found. It reuses the id
				// returned by Create.
				if(clickUpdated) svc.Update(ent);
			}
			else
			{
				// Increments
				WhoAmIRequest who = new WhoAmIRequest();
				svc.Execute(who);

			}
		} // makeEClick

		/// <summary>
		/// Builds the subscription form for the comma-separated list ids in m. The fetch
		/// outer-joins each list to its member rows for this recipient, so a row holds an entityid
		/// exactly when the recipient is a member; the fetch returns at most 50 lists. Each list
		/// gets a hidden input carrying True or False and a checkbox of the same name, which posts
		/// "on" only when checked. updateSubs combines both values.
		/// </summary>
		private static string makeSubsForm(Dictionary<string, string> qParms, ref string reply, bool lastSubs, string hashid, string lang, IOrganizationService svc, 
  string encorg, string localizationsPath, string trackUrl)
		{
			bool contains = false;
			bool bUpdatable = false;
			string id = null, name = null;
			string recvid = qParms["r"];
			StringBuilder listValues = new StringBuilder();

			string ids = qParms["m"];
			string[] idArr = ids.Split(',');

			for(int i = 0; i < idArr.Length;i++)
				listValues.AppendFormat("<value>{0}</value>", System.Security.SecurityElement.Escape(idArr[i]));

			var fetchRequest = new Microsoft.Crm.Sdk.Messages.ExecuteFetchRequest();
						fetchRequest.FetchXml = string.Format(@"<fetch mapping=""logical"" count=""50"" distinct=""true"">
            <entity name=""list"">
              <attribute name=""listname"" />
              <attribute name=""listid"" />
              <filter>
                <condition attribute=""listid"" operator=""in"">{0}</condition>
              </filter>
              <link-entity name=""listmember"" from=""listid"" to=""listid"" link-type=""outer"" alias=""listmember"">
                <attribute name=""entityid"" />
                <filter type=""or"">
                  <condition attribute=""entityid"" operator=""null"" />
                  <condition attribute=""entityid"" operator=""eq"" value=""{1}"" />
                </filter>
              </link-entity>
            </entity>
          </fetch>",listValues.ToString(), System.Security.SecurityElement.Escape(recvid));
      		var fetchResponse = (Microsoft.Crm.Sdk.Messages.ExecuteFetchResponse)svc.Execute(fetchRequest);
      		string fetchResult = fetchResponse.FetchXmlResult;
						
			// The hidden field is named after hashid ("ml" from ProcessRequest), so posting the
			// form adds ml=hash to the body, which routes the next request to updateSubs.
			reply = string.Format("<input type=hidden name=\"{0}\" value=\"{1}\" />", HttpUtility.HtmlEncode(hashid), "hash");

			for(int i = 0; i < idArr.Length;i++)
			{
				bUpdatable = false;
				id = idArr[i];
				name = string.Empty;

				// The id has to match the fetch result's listid text, which the XPath expects
				// inside braces.
				string xp = string.Format("//result[listid='{{{0}}}']", id);

				var listRow = RalvovelServices.getNode(fetchResult, xp);
				if (listRow != null)
				{
					// Membership is read from whether the outer-joined member row produced an
					// entityid element.
					contains = listRow.InnerXml.Contains("entityid");
					listRow.MoveToChild("listname", string.Empty);
					name = listRow.Value;

					reply += string.Format(@"<div><input type=hidden name='{1}' value={3} /><input type=checkbox {0} name='{1}' title='{2}'><span title='{2}'>{2}</span></div>",
					(contains ? " checked " : string.Empty), HttpUtility.HtmlEncode(id), HttpUtility.HtmlEncode(name), contains);
				}
			}

			// The button value stays "{0}" so mergeTemplate can fill it with the LblBtnSubmit
			// label before the template wraps the form.
			reply = string.Format("<div>{0}<input type=submit value='{1}' /></div>", reply, "{0}");
			return mergeTemplate(qParms, ref reply, "LblBtnSubmit", ref lang, ref bUpdatable, svc, encorg, localizationsPath, trackUrl);
		} // makeSubsForm
 
    /// <summary>
    /// Called once per posted pair, accumulating into qAction, and acting only on the last pair.
    /// For a list, the hidden value arrives first and the checkbox "on" second. "False"+"on"
    /// becomes "+" (subscribe), "True"+"on" is removed (unchanged), and a lone "True" (unchecked
    /// member) means unsubscribe. A lone "False" means no action.
    /// </summary>
    private static string updateSubs(Dictionary<string, string> qParms, 
                                      ref Dictionary<string, string> qAction,
                                      ref string reply, 
                                      bool lastSubs, 
                                      string qstr,
                                      string lang, 
                                      IOrganizationService svc,
                                      string encorg,
                                      string localizationsPath, 
                                      string trackUrl)
		{
			// All means add to requested
			// !All means remove from requested.
			// No entry means do nothing.

			string[] kv = qstr.Split('=');
			// A pair without = makes kv[1] throw.
			string key = kv[0], val = kv[1];
			string newval = string.Empty;
			Boolean already = false;

			if(qAction == null) qAction = new Dictionary<string, string>();

			// The hash field is stored under "hash" with its field name as the value, whichever
			// side carries "hash".
			if (val.Equals("hash") || key.Equals("hash"))
			{
				// hash always added, hash key is value.
				if(!qAction.ContainsKey("hash")) qAction.Add("hash", key);
			}
			else
			{

				already = qAction.ContainsKey(key);
				newval = (already ? qAction[key] + val : val);

				if(newval.Contains("False") && newval.Contains("on"))
				{
					if(already) qAction[key] = "+";
					else qAction.Add(key, "+");
				}
				else if(newval.Contains("True") && newval.Contains("on"))
				{
					if(already) qAction.Remove(key);
				}
				else
					qAction.Add(key, val);
			}

			// Nothing is applied until the last pair, since a checkbox value can still change an
			// earlier hidden value.
			if (!lastSubs) return null;

			Guid recvid = new Guid(qParms["r"]);

			foreach (string list in qAction.Keys)
			{
				// Every other key must parse as a list Guid.
				if (list.Equals("hash")) continue; //move to another value

				Guid lid = new Guid(list);

				int act = qAction[list].Equals("+") ? (int)RalvovelConstants.Action.AddSub : qAction[list].Equals("True") ? (int)RalvovelConstants.Action.UnSub : (int)RalvovelConstants.Action.NoAction;
				// test wether we need to add or remove the entity.

				if (act == (int)RalvovelConstants.Action.AddSub)
				{
					AddMemberListRequest amr = new AddMemberListRequest();

					amr.EntityId = recvid;
					amr.ListId = lid;

					svc.Execute(amr);
				}
				else if (act == (int)RalvovelConstants.Action.UnSub)
				{
					RemoveMemberListRequest rmr = new RemoveMemberListRequest();

					rmr.EntityId = recvid;
					rmr.ListId = lid;

					svc.Execute(rmr);
				}

				// maintain the mailing list subscription table
				if (act != (int)RalvovelConstants.Action.NoAction)
				{
					// Each add or remove is also logged as a ralvovel_listsubscription record,
					// whose recipient attribute is named after the list's member type. Any failure
					// there is ignored.
					try
					{
						string recvType = getListType(lid, svc);
						var sub = new Entity("ralvovel_listsubscription");
						sub.Attributes.Add("ralvovel_subscribed", (act == (int)RalvovelConstants.Action.AddSub));
						sub.Attributes.Add("ralvovel_listid", new EntityReference("list", lid));
						sub.Attributes.Add(String.Format("ralvovel_{0}id", recvType), new EntityReference(recvType, recvid));
						sub.Attributes.Add("ralvovel_entityid", String.Format("{{{0}}}", recvid.ToString().ToLower()));
						svc.Create(sub);
					}
					catch { } // really don't care if this fails for whatever reason
				}
			}

			bool no = false;
			// Shows the MsgSubscriptionsUpdated label inside the template.
			return mergeTemplate(qParms, ref reply, "MsgSubscriptionsUpdated", ref lang, ref no, svc, encorg, localizationsPath, trackUrl);
		} // updateSubs

		/// <summary>
		/// Maps a list's createdfromcode to account, contact or lead, cached per list. Other codes
		/// leave null, which the next lookup treats as a miss.
		/// </summary>
		private static string getListType(Guid listId, IOrganizationService svc)
		{
			string cacheKey = String.Format("ralvovel_listtype_{0}", listId.ToString());
			string listType = (string)HttpRuntime.Cache[cacheKey];

			if(String.IsNullOrEmpty(listType))
			{
				var list = svc.Retrieve("list", listId, new ColumnSet("createdfromcode"));
				switch (((OptionSetValue)list["createdfromcode"]).Value)
				{
					case (int)RecipientType.Account: listType = "account"; break;
					case (int)RecipientType.Contact: listType = "contact"; break;
					case (int)RecipientType.Lead: listType = "lead"; break;
				}

				// cache it
				RalvovelServices.addCacheObject(cacheKey, listType);
			}

			return listType;
		}

		/// <summary>
		/// Applies posted profile fields to the email's recipient and to a related record. Keys
		/// look like "type:attribute/…": "contact:firstname/x" with "Ann+Lee" sets firstname to
		/// "Ann Lee". Values are converted by attribute metadata. Turning donotsendmm on sets
		/// unsubscribe. A merged message page is produced only if a field was edited; otherwise the
		/// result is empty and reply is unchanged.
		/// </summary>
		private static string updateProfile(Dictionary<string, string> qParms, ref string reply, string lang, IOrganizationService svc, string encorg, string localizationsPath, string trackUrl, ref bool unsubscribe)
		{
			Entity recipient = new Entity();
			Entity parentParty = new Entity();

			string recType = string.Empty;
			string parTypeName = string.Empty;
			bool edited = false;
			string msg = string.Empty;
			string tmplName = string.Empty;

			int recvType = 0;

			Guid recvid = new Guid(qParms["r"]);

			Guid parentId = Guid.Empty;

			bool allowdup = false;

			Dictionary<string, string> cfg = RalvovelServices.GetConfig(svc, qParms["o"]);
			if (cfg.ContainsKey("usedupdetection"))
			{
				// With usedupdetection set to "true", SuppressDuplicateDetection is false, so CRM
				// runs duplicate detection on the updates.
				allowdup = cfg["usedupdetection"] == "true";
			}

		  var fetchRequest = new Microsoft.Crm.Sdk.Messages.ExecuteFetchRequest();
		      fetchRequest.FetchXml = string.Format(@"<fetch mapping=""logical"" count=""50"" version=""1.0"">
          <entity name=""activityparty"">
            <attribute name=""partyid"" />
            <filter>
              <condition attribute=""participationtypemask"" operator=""eq"" value=""2"" />
            </filter>
            <link-entity name=""email"" from=""activityid"" to=""activityid"">
              <filter>
                <condition attribute=""activityid"" operator=""eq"" value=""{0}"" />
              </filter>
            </link-entity>
            <link-entity name=""contact"" from=""contactid"" to=""partyid"" alias=""c"" link-type=""outer"">
              <attribute name=""parentcustomerid"" />
            </link-entity>
            <link-entity name=""account"" from=""accountid"" to=""partyid"" alias=""a"" link-type=""outer"">
              <attribute name=""primarycontactid"" />
            </link-entity>
          </entity>
        </fetch>", System.Security.SecurityElement.Escape(qParms["e"]));
      var fetchResponse = (Microsoft.Crm.Sdk.Messages.ExecuteFetchResponse)svc.Execute(fetchRequest);
      string fetchResult = fetchResponse.FetchXmlResult;
			
		 // get back some attributes
    var node = RalvovelServices.getNode(fetchResult, "//partyid");
    if (node != null)
    {
      // The partyid node's type attribute gives the recipient's entity type code, mapped to
      // contact, account or else lead.
      recvType = int.Parse(node.GetAttribute("type", string.Empty));
      recType = recvType == (int)RecipientType.Contact ? "contact" : recvType == (int)RecipientType.Account ? "account" : "lead";
      // A contact's parentcustomerid is treated as an account, and an account's primarycontactid
      // as a contact. That record becomes the second update target.
      node = RalvovelServices.getNode(fetchResult, "//c.parentcustomerid | //a.primarycontactid");
      if(node != null)
      {
        switch (node.Name)
        {
          case "c.parentcustomerid": parTypeName = "account"; break;
          case "a.primarycontactid": parTypeName = "contact"; break;
        }
        parentId = new Guid(node.Value);
      }
    }
    else
		{
			// When the email has no matching party row, the type is looked up from r.
			recType = RalvovelServices.GetRecipientType(recvid.ToString(), svc);
		}

		foreach(string ky in qParms.Keys) 
		{
			string qk = System.Uri.UnescapeDataString(ky);
			// i = 0 targets the recipient and i = 1 the related record. A key is applied to the
			// first type whose prefix it matches.
			for (int i = 0; i < 2; i++)
			{
				string tn = i == 0 ? recType : parTypeName;
				Entity ent = i == 0 ? recipient : parentParty; 
				if (tn.Length > 0)
				{
					if(qk.StartsWith(tn + ':'))
					{
						// The attribute name is the text between : and the first /; the metadata
						// lookup receives the whole key.
						string pn = qk.Split(':')[1].Split('/')[0];

						string val = System.Uri.UnescapeDataString(qParms[ky].Replace('+', ' '));

						AttributeTypeCode at = RalvovelServices.getAttributeMetadata(qk, svc).AttributeType.Value;
						switch (at)
						{
							case AttributeTypeCode.Picklist:
								ent.Attributes.Add(pn, new OptionSetValue(int.Parse(val)));
								break;
							case AttributeTypeCode.Boolean:
								// Only "1" counts as true.
								bool bVal = val == "1";
								if (pn == "donotsendmm")
								  if (bVal) unsubscribe = true;
								ent.Attributes.Add(pn, bVal);
								break;
							case AttributeTypeCode.Money:
								ent.Attributes.Add(pn, new Money(decimal.Parse(val)));
								break;
							case AttributeTypeCode.Integer:
								ent.Attributes.Add(pn, int.Parse(val));
								break;
							case AttributeTypeCode.Memo:
							case AttributeTypeCode.String:
								ent.Attributes.Add(pn, val);
								break;
							default:
								break;
						}
						// Types not in the switch still mark the profile as edited, though no
						// value is set.
						edited = true;
						break;
					}
				}
			}
		}

		if (edited)
		{
			msg = "MsgProfileUpdated";
			recipient.LogicalName = recType;
			recipient.Id = new Guid(qParms["r"]);

			var luReq = new UpdateRequest();
			luReq.Parameters["SuppressDuplicateDetection"] = !allowdup;
			luReq.Target = recipient;
 
			// Either update failing switches the message to MsgProfileUpdateFailed. The related
			// record is still attempted after the recipient fails.
			try { svc.Execute(luReq); }
			catch { msg = "MsgProfileUpdateFailed"; }

			if (parentParty.Attributes.Count > 0)
			{
				parentParty.LogicalName = parTypeName;
				parentParty.Id = parentId;

				luReq = new UpdateRequest();
				luReq.Parameters["SuppressDuplicateDetection"] = !allowdup;
				luReq.Target = parentParty;
				try { svc.Execute(luReq); }
				catch { msg = "MsgProfileUpdateFailed"; }
			}

			// kludge to remove a subscribe flag, if it was set.
			bool no = false;
			tmplName = mergeTemplate(qParms, ref reply, msg, ref lang, ref no, svc, encorg, localizationsPath, trackUrl);
		}

		return tmplName;
		}

		/// <summary>
		/// Renders the profile form. reply starts as "{0}" so the template's placeholder keeps a
		/// "{0}" for the form. When the template can still be updated, the form is hidden copies of
		/// every parameter plus pu=True and a submit button. Posting it resends e, r, o, etc., and
		/// pu routes the POST to updateProfile.
		/// </summary>
		private static string makeProfileForm(Dictionary<string, string> qParms, ref string reply, bool lastSubs, string hashid, string lang, IOrganizationService svc, 
  string encorg, string localizationsPath, string trackUrl)
		{
			StringBuilder form = new StringBuilder();
			bool bUpdatable = true;

			reply = "{0}";
			string retv = mergeTemplate(qParms, ref reply, null, ref lang, ref bUpdatable, svc, encorg, localizationsPath, trackUrl);

			if(bUpdatable)
			{
				foreach(string key in qParms.Keys)
					form.AppendFormat("<input type=\"hidden\" name=\"{0}\" value=\"{1}\" />", HttpUtility.HtmlEncode(key), HttpUtility.HtmlEncode(qParms[key]));
				
				form.AppendFormat("<input type=\"hidden\" name=\"{0}\" value=\"{1}\" />", "pu", true);
				form.AppendFormat("<input type=\"submit\" title=\"{0}\" value=\"{0}\" />", 
					RalvovelServices.getLabel("LblBtnSubmit", lang, localizationsPath, RalvovelServices.GetUserLogonCredentials(NetCreds)));
			}

			// When bUpdatable is false the form is empty and the placeholder is simply removed.
			reply = reply.Replace("{0}", form.ToString());
			
			return retv;
		}

    /// <summary>
    /// Picks the template from p or s and a suffix for tn: [p] or [s], overridden by [pu] or [su]
    /// for updates. It renders the template, fills the label into reply, then wraps reply in the
    /// template's {0}. lang is replaced by the template's language so the label matches it. Returns
    /// the template name, or empty with no template.
    /// </summary>
    private static string mergeTemplate (Dictionary<string, string> qParms, 
                                          ref string reply, 
                                          string label, 
                                          ref string lang, 
                                          ref bool bUpdatable,
                                          IOrganizationService svc,
                                          string encorg,
                                          string localizationsPath, 
                                          string trackUrl)
		{
			string tmplId = null;
			string recvid = qParms["r"];
			string labelText = null, tmpl = string.Empty, name = string.Empty, suffix = string.Empty;
			
			if(qParms.ContainsKey("p")) {
				tmplId = qParms["p"];
				suffix = " [p]";
			}
			else if(qParms.ContainsKey("s")) {
				tmplId = qParms["s"];
				suffix = " [s]";
			}

			if(qParms.ContainsKey("pu")) {
				suffix = " [pu]";
			}
			else if(qParms.ContainsKey("ml")) {
				suffix = " [su]";
			}

			if (tmplId != null)
			{
				TemplateInfo ti = getTemplateBody(tmplId, svc);
				tmpl = ti.TemplateBody;
				lang = ti.TemplateLCID;
				name = ti.TemplateName;

				// is there anything left to update?
				if (!tmpl.Contains("{0}")) bUpdatable = false;

				// merge the values
				tmpl = RalvovelServices.renderRalvovelMarkup(tmpl, qParms["e"], qParms["u"], qParms["r"], lang, ref bUpdatable, qParms["o"], svc, encorg, trackUrl);

				if (qParms.ContainsKey("tn"))
					qParms["tn"] = name;
				else
					qParms.Add("tn", name);
               
				// makeEClick parses this suffix back into the click type, e.g. "Welcome [pu]".
				qParms["tn"] += suffix;
			}
	
			if (!String.IsNullOrEmpty(label))
			{
				labelText = RalvovelServices.getLabel(label, lang, localizationsPath, RalvovelServices.GetUserLogonCredentials(NetCreds));

				// The label goes into reply's own {0} first. Wrapping first would let the label
				// land in the template's placeholder instead.
				reply = reply.Contains("{0}") ? reply.Replace("{0}", labelText) : reply + labelText;
			}

			if (!String.IsNullOrEmpty(tmpl))
				reply = tmpl.Contains("{0}") ? tmpl.Replace("{0}", reply) : tmpl;

			return name;
		}

		/// <summary>
		/// Retrieves the template, reads its language code and title, and extracts the subject text
		/// from its CDATA. It transforms the body XML to HTML with the cached XSLT, moves all style
		/// blocks to $$$styles$$$ and the subject to $$$title$$$, then caches the result with a
		/// template dependency.
		/// </summary>
		private static TemplateInfo getTemplateBody(string tmplId, IOrganizationService svc)
		{
			string cacheKey = String.Format("ralvovel_template_{0}", tmplId);
			TemplateInfo ti = (TemplateInfo)HttpRuntime.Cache[cacheKey];

			Entity template = svc.Retrieve("template", new Guid(tmplId), new ColumnSet(C.columnsTemplate));

			ti = new TemplateInfo();
			ti.TemplateLCID = template.Attributes["languagecode"].ToString();
			ti.TemplateName = template.Attributes["title"].ToString();

			string title = xsubjPattern.Replace(template.Attributes["subjectpresentationxml"].ToString(), "$1");

			string styles = string.Empty;

			string body = template.Attributes["presentationxml"].ToString(); 

			// do the xslt translation
			XmlReaderSettings readerSettings = new XmlReaderSettings();
			// DTDs are parsed, and with no resolver no external entities or DTDs are fetched.
			readerSettings.DtdProcessing = DtdProcessing.Parse;
			readerSettings.XmlResolver = null;
			XPathDocument prdxml = new XPathDocument(XmlReader.Create(new MemoryStream(Encoding.UTF8.GetBytes(body)), readerSettings));
			XslCompiledTransform xslTran = getXslTemplate();
			 
			// Translates text xml to html representation. In the process it strips off the styles into a seperate collection

			using (MemoryStream ms = new MemoryStream())
			{
				xslTran.Transform(prdxml, null, ms);
				ms.Position = 0;

				using (StreamReader sr = new StreamReader(ms))
				{
					body = sr.ReadToEnd();
				}
			}

			// strip the styles froms the body & create a string out of it
			if(stylePattern.IsMatch(body))
			{
				MatchCollection sc = stylePattern.Matches(body);
				foreach (Match s in sc)
					styles += s.Groups[0].ToString();
				body = stylePattern.Replace(body, string.Empty);
			}

			// add styles to replacement string
			body = body.Replace(@"$$$styles$$$", styles);
			body = body.Replace(@"$$$title$$$", title);

			ti.TemplateBody = body;

			// Cache it
			RalvovelServices.addCacheObject(cacheKey, ti, RalvovelServices.CacheDependencyType.Template);

			return ti;
		}

		/// <summary>
		/// Loads styles/template.xslt under the site root once and caches the compiled transform.
		/// mapPath must already be set by ProcessRequest.
		/// </summary>
		private static XslCompiledTransform getXslTemplate()
		{
			string cacheKey = "styles/template.xslt";
			XslCompiledTransform xslfilt = (XslCompiledTransform)HttpRuntime.Cache[cacheKey];

			if(xslfilt == null)
			{
				string custstyle = Path.Combine(mapPath, "styles/template.xslt");
				xslfilt = new XslCompiledTransform();
				using (XmlTextReader reader = new XmlTextReader(custstyle))
					xslfilt.Load(reader);

				// Cache it
				RalvovelServices.addCacheObject(cacheKey, xslfilt);
			}

			return xslfilt;
		}

		/// <summary>
		/// Template info represents template HTML, its name & locale.
		/// </summary>
		class TemplateInfo
		{
			/// <summary>
			/// HTML produced by the XSLT with styles and subject already substituted.
			/// </summary>
			public string TemplateBody;
			public string TemplateName;
			/// <summary>
			/// The template's language code as text; mergeTemplate uses it as lang for labels.
			/// </summary>
			public string TemplateLCID;
		}

		/// <summary>
		/// Parses the query and any POST body, then dispatches on parameter keys in a fixed
		/// precedence: pu, p, ml, m, then open tracking when there is no l. It records the click
		/// and then either redirects (page still null) or writes the page with an optional
		/// analytics pixel. A missing e parameter, like any other exception, ends in the error
		/// redirect.
		/// </summary>
		public void ProcessRequest(HttpContext context)
		{
			HttpRequest Request = context.Request;
			HttpResponse Response = context.Response;

			try
			{
				mapPath = context.Server.MapPath("~");

				Dictionary<string, string> qParms = null;
				string rawUrl = Request.RawUrl;
				// Parsing RawUrl with parseQuerystring leaves values URL-encoded, as updateProfile
				// and makeEClick expect.
				parseQuerystring(rawUrl.Contains("?") ? rawUrl.Substring(rawUrl.IndexOf('?') + 1) : string.Empty, ref qParms);

				string body = string.Empty;
				if (Request.HttpMethod == "POST")
				{
					using (StreamReader sr = new StreamReader(Request.InputStream))
						body = sr.ReadToEnd();
					// Body values are added after the query's, so a name in both keeps the query
					// value.
					parseQuerystring(body, ref qParms);
				}

				string orgName = ConfigHelper.Get("OrgName");
				IOrganizationService svc = RalvovelServices.GetIOrganizationService(orgName);
				string encorg = getCachedEncorg(orgName);
				string localizationsPath = Path.Combine(mapPath, "localizations");
				string trackUrl = Request.Url.GetLeftPart(UriPartial.Path);
				string lang = "1033";
				string redir = defaultImage;
				string reply = string.Empty;
				string page = null;
				Entity emd = new Entity("email");
				emd.Id = new Guid(qParms["e"]);

				// a request from inside CRM, e.g. a preview, records no click
				bool incrm = Request.UrlReferrer != null && Request.UrlReferrer.Host == new Uri(serverUrl).Host;

				if (qParms.ContainsKey("pu"))
				{
					bool unsubscribe = false;
					updateProfile(qParms, ref reply, lang, svc, encorg, localizationsPath, trackUrl, ref unsubscribe);
					if (unsubscribe && !qParms.ContainsKey("un")) qParms.Add("un", "1");
					page = reply;
				}
				else if (qParms.ContainsKey("p"))
				{
					makeProfileForm(qParms, ref reply, false, "pu", lang, svc, encorg, localizationsPath, trackUrl);
					page = reply;
				}
				else if (qParms.ContainsKey("ml"))
				{
					Dictionary<string, string> qAction = null;
					// The body is split again because qParms keeps only the first value per name.
					// updateSubs needs every pair, including both the hidden and checkbox values
					// of a list.
					string[] pairs = body.Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries);
					for (int i = 0; i < pairs.Length; i++)
						updateSubs(qParms, ref qAction, ref reply, i == pairs.Length - 1, pairs[i], lang, svc, encorg, localizationsPath, trackUrl);
					page = reply;
				}
				else if (qParms.ContainsKey("m"))
				{
					makeSubsForm(qParms, ref reply, false, "ml", lang, svc, encorg, localizationsPath, trackUrl);
					page = reply;
				}
				else if (!qParms.ContainsKey("l"))
				{
					// Only a plain open (no page, no link) counts as a read.
					updateLastRead(ref emd, svc);
				}

				makeEClick(qParms, incrm, emd, ref redir, svc);

				if (page == null)
				{
					// false keeps Response.Redirect from ending the request with a
					// ThreadAbortException.
					Response.Redirect(redir, false);
					return;
				}

				Dictionary<string, string> cfg = RalvovelServices.GetConfig(svc, qParms["o"]);
				// The pixel is appended only when the org config has both an account and a pixel
				// URL.
				if (cfg.ContainsKey("gaaccount") && cfg.ContainsKey("gapixel"))
					page += String.Format("<img src=\"{0}\" width=\"1\" height=\"1\" alt=\"\" />", GoogleAnalyticsGetImageUrl(Request, cfg["gaaccount"], cfg["gapixel"]));

				Response.ContentType = "text/html";
				Response.Write(page);
			}
			catch (Exception)
			{
				Response.Redirect(errorRedirect, false);
			}
		}

		/// <summary>
		/// A new handler instance serves each request; the static fields are still shared.
		/// </summary>
		public bool IsReusable
		{
			get
			{
				return false;
			}
		}
	}	
}
