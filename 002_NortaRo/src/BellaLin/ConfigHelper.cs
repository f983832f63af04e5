using System.Configuration;

namespace BellaLin
{
	public static class ConfigHelper
	{
		/// <summary>
		/// The appSettings value of key (Web.config), or null when it is missing.
		/// </summary>
		public static string Get(string key)
		{
			return ConfigurationManager.AppSettings[key];
		}
	}
}
