namespace RenlaRio.Utils.WebClient
{
	/// <summary>
	/// Cloud API paths, relative to the ApiBaseUrl setting. The Wi-Fi setup and emergency-episode
	/// paths end in "/" because the Client appends the serial or episode id directly; the others
	/// take "/" + serial where one is needed.
	/// </summary>
	public static class HttpPaths
	{
		public const string UriPathVersion = "version";
		public const string UriPathLogin = "login";
		public const string UriPathDeviceKey = "devices/unlock-key";
		public const string UriPathUploadEpisode = "episodes";
		public const string UriPathUploadConfiguration = "configurations";
		public const string UriPathUploadTest = "tests";
		public const string UriPathSyncCapabilities = "devices/sync-capabilities";
		public const string UriPathCheckUpdate = "devices/check-update";
		public const string UriPathUpdateRequired = "devices/update-required";
		public const string UriPathGetConfiguration = "files/configuration";
		public const string UriPathGetSoftware = "files/software";
		public const string UriPathGetAudio = "files/audio";
		public const string UriPathListDevices = "devices";
		public const string UriPathCheckSoftware = "devices/check-software";
		public const string UriPathCheckConfig = "devices/check-config";
		public const string UriPathUpdateStatus = "devices/update-status";
		public const string UriPathCheckUsbSyncVersion = "usb-sync/version";
		public const string UriPathWifiSetUpConfigUpload = "wifi/setup/";
		public const string UriPathCheckCFGWifi = "wifi/check-cfg";
		public const string UriPathEmergencyEpisodes = "emergency-episodes/";
		public const string UriPathDeviceViewerInfo = "devices/viewer-info";
	}
}
