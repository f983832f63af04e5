/*
 * Shows the contact form on first load. On postback it copies the posted fields into a new lead
 * entity, creates that entity through an organization service resolved from the OrgName setting,
 * and then swaps the form panel for the thanks panel. Any failure is written to the response: the
 * full exception when debugging is enabled, or a fixed apology otherwise.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web;
using System.Web.Security;
using System.Web.UI.HtmlControls;

using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Query;
using System.Web.Services;
using Microsoft.Xrm.Sdk.WebServiceClient;
using System.Security.Principal;
using System.Net;
using System.ServiceModel;
using System.Security.Cryptography.X509Certificates;
using System.IO;

using BellaLin;

namespace NortaRo
{
	public partial class ContactusPage : System.Web.UI.Page
	{
		protected void Page_Load(object sender, EventArgs e)
		{
			bool debugging = this.Context.IsDebuggingEnabled;
			try
			{
				// Every postback is treated as a submission. Request.Form returns null for a key
				// that was not posted, so a missing field is stored as a null attribute value.
				if (IsPostBack)
				{
					IOrganizationService orgProxyOrganization = null;

					string orgName = ConfigHelper.Get("OrgName");

					orgProxyOrganization = RalvovelServices.GetIOrganizationService(orgName);

					Entity lead = new Entity("lead");
					lead["emailaddress1"] = Request.Form["email"];
					lead["lastname"] = Request.Form["lastname"];
					lead["firstname"] = Request.Form["firstname"];
					lead["telephone1"] = Request.Form["phone"];
					lead["address1_postalcode"] =Request.Form["zip"];
					lead["companyname"] = Request.Form["company"];
					lead["salutation"] =Request.Form["title"];
					lead["address1_line1"] =Request.Form["address1"];
					lead["address1_line2"] = Request.Form["address2"];
					lead["address1_city"] = Request.Form["city"];
					lead["address1_stateorprovince"] =Request.Form["state"];
					lead["description"] =Request.Form["comment"];
					lead["subject"] = "Website ContactUs";

					// The panel classes are set only after Create returns; if Create throws,
					// control goes straight to the error output without setting them.
					orgProxyOrganization.Create(lead);

					thanksPanel.CssClass = "show";
					formPanel.CssClass = "hide";

				}
				else
				{
					formPanel.CssClass = "show";
					thanksPanel.CssClass = "hide";
				}

			}
			catch (Exception ex)
			{
				if (debugging)
				{
					Response.Write(ex.ToString().Replace("\n", "<br>"));

					// The cast throws for any exception that is not a SoapException. The empty
					// catch then drops only the extra SOAP detail, and the trace already written
					// stays in the response.
					try
					{
						string message = ((System.Web.Services.Protocols.SoapException)ex).Detail.InnerText.Replace("\n", "<br>");
						Response.Write("<br>Soap Error: ");
						Response.Write(message);
					}
					catch (Exception)
					{
					}
				}
				else
				{
					Response.Write("Sorry, an error has occured, please let us know.");
				}

			}
		}
	}
}
