using System.Configuration;

namespace renvaTix
{
	public class AppConfig
	{
		/// <summary>
		/// The connection string named renvaTix in the application's config file.
		/// </summary>
		public static string GetConnectionString()
		{
			return ConfigurationManager.ConnectionStrings["renvaTix"].ConnectionString;
		}
	}
}
