/*
 * Holds the version as two integers plus release-notes text, bound by property name.
 */
namespace RenlaRio.Utils.WebClient.Objects
{
    public class VersionResponse
    {
        public int VersionMajor { get; set; }
        public int VersionMinor { get; set; }
        public string ReleaseNotes { get; set; }
    }
}
