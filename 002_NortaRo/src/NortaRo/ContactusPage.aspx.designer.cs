namespace NortaRo
{

	public partial class ContactusPage
	{
		protected global::System.Web.UI.WebControls.Panel formPanel;

		protected global::System.Web.UI.HtmlControls.HtmlForm idContactForm;

		protected global::System.Web.UI.WebControls.Panel thanksPanel;
	}
}
