/*
 * Reads a four-character firmware version from USB.cfg at the root of a mounted drive. It returns
 * null instead of throwing when the root, the file or the digits are missing.
 * TryGetDeviceFirmwareVersion checks the root and delegates to TryReadUsbCfgFixedOffset, which
 * catches every exception.
 */
using System.IO;
using System.Linq;
using System.Text;

namespace BravoLin.Utils
{
    public static class DeviceVersionResolver
    {
        private const string USB_CFG_FILE = "USB.cfg";
        private const int VERSION_OFFSET = 128;
        private const int VERSION_LENGTH = 4;

        public static string TryGetDeviceFirmwareVersion(string driveRoot)
        {
            if (string.IsNullOrWhiteSpace(driveRoot) || !Directory.Exists(driveRoot))
                return null;

            string version = TryReadUsbCfgFixedOffset(Path.Combine(driveRoot, USB_CFG_FILE));
            // Blank or null from the reader falls through to null, so callers only ever see a
            // non-blank value or null.
            if (!string.IsNullOrWhiteSpace(version))
                return version;

            return null;
        }

        // The firmware version is stored as four ASCII digits at a fixed offset of USB.cfg
        private static string TryReadUsbCfgFixedOffset(string path)
        {
            try
            {
                if (!File.Exists(path))
                    return null;

                byte[] content = File.ReadAllBytes(path);
                // The file needs at least 132 bytes (offset 128 plus length 4). A shorter file
                // yields null rather than an out-of-range read.
                if (content.Length < VERSION_OFFSET + VERSION_LENGTH)
                    return null;

                string version = Encoding.ASCII.GetString(content, VERSION_OFFSET, VERSION_LENGTH);
                // All four characters must be digits, so "0123" is returned, but a space or letter
                // in any position gives null.
                return version.All(char.IsDigit) ? version : null;
            }
            catch
            {
                return null;
            }
        }
    }
}
