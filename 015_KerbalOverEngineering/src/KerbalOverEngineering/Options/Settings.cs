/*
 * Reports an option as enabled only for the craft link index key.
 */
namespace KerbalOverEngineering.Options
{
	public static class Settings
	{
		public static bool Enabled(string key)
		{ return key == "Stock.CraftLinkIndex"; }
	}
}
