namespace BellaLin
{
	/// <summary>
	/// Option values of ralvovel_emailclick.ralvovel_clicktype.
	/// </summary>
	public enum ClickType
	{
		Open = 1,
		Link,
		Prev,
		PrevUpdate,
		Subscribe,
		SubUpdate
	}

	/// <summary>
	/// Option values of ralvovel_emailclick.ralvovel_responsetype.
	/// </summary>
	public enum ResponseType
	{
		UnsubRq = 1
	}

	/// <summary>
	/// CRM object type codes, as ExecuteFetch writes them.
	/// </summary>
	public enum RecipientType
	{
		Account = 1,
		Contact = 2,
		Lead = 4
	}

	public static class RalvovelConstants
	{
		/// <summary>
		/// What a subscription form post does to one list.
		/// </summary>
		public enum Action
		{
			NoAction,
			AddSub,
			UnSub
		}
	}

	public static class C
	{
		/// <summary>
		/// The template columns that elink reads.
		/// </summary>
		public static readonly string[] columnsTemplate = { "title", "languagecode", "subjectpresentationxml", "presentationxml" };
	}
}
