/*
 * Holds shared static settings with defaults; any code may reassign them at runtime.
 */
namespace Custom
{
	public static class Data
	{

		public static string Client { get; set; } = "BOHMCMAUP";
		public static string prv_client_dl_path { get; set; } = "YOUR_PRIVATE_DOWNLOAD_PATH_TOKEN";
		public static int bIcon { get; set; } = 3;
		public static int use247LiveChat { get; set; } = 0;
	}
}
