/*
 * Holds shared status codes, field sizes and helpers used when reading native WLAN buffers. The
 * list constructors step through a native buffer with CalculateOffset and the sizes below, and
 * GetAuthAlg turns an authentication algorithm into display text.
 */
using System;

namespace WifiLibNet
{
   public class Constants
    {
        public enum IError
        {
            /// <summary>
            /// As the first member, E_SUCCESS is 0, which Scanner compares against native wlanapi
            /// return codes; Scanner returns the later members instead of a native code.
            /// </summary>
            E_SUCCESS,
            E_OPENNIG_HANDLE,
            E_CLOSSING_HANDLE,
            E_ENUMERATING_INTERFACES,
            E_UNKNOWN
        };

        public const int UINT8_SZ = 1;
        public const int INT8_SZ = 1;
        public const int UINT16_SZ = 2;
        public const int INT16_SZ = 2;
        public const int UINT32_SZ = 4;
        public const int INT32_SZ = 4;


        /// <summary>
        /// Returns the offset before the step and then advances it by size. Starting at 0, two
        /// calls with INT32_SZ return 0 and then 4 and leave offset at 8, where the list
        /// constructors read their first item.
        /// </summary>
        public static int CalculateOffset(ref int offset, int size)
        {
            int tmp = offset;
            offset += size;
            return tmp;
        }
        public static string GetAuthAlg(WifiNetworks.DOT11_AUTH_ALGORITHM alg)
        {
            String ret;
            switch (alg)
            {
                case WifiNetworks.DOT11_AUTH_ALGORITHM.DOT11_AUTH_ALGO_IHV_END:
                    ret = "IHV END";
                    break;
                case WifiNetworks.DOT11_AUTH_ALGORITHM.DOT11_AUTH_ALGO_IHV_START:
                    ret = "IHV START";
                    break;
                case WifiNetworks.DOT11_AUTH_ALGORITHM.DOT11_AUTH_ALGO_80211_OPEN:
                    ret = "OPEN";
                    break;
                case WifiNetworks.DOT11_AUTH_ALGORITHM.DOT11_AUTH_ALGO_80211_SHARED_KEY:
                    ret = "WEP";
                    break;
                case WifiNetworks.DOT11_AUTH_ALGORITHM.DOT11_AUTH_ALGO_WPA:
                    ret = "WPA Enterprise";
                    break;
                case WifiNetworks.DOT11_AUTH_ALGORITHM.DOT11_AUTH_ALGO_WPA_NONE:
                    ret = "WPA None (Not Supported)";
                    break;
                case WifiNetworks.DOT11_AUTH_ALGORITHM.DOT11_AUTH_ALGO_WPA_PSK:
                    ret = "WPA PSK";
                    break;
                case WifiNetworks.DOT11_AUTH_ALGORITHM.DOT11_AUTH_ALGO_RSNA:
                    ret = "WPA2 Enterprise";
                    break;
                case WifiNetworks.DOT11_AUTH_ALGORITHM.DOT11_AUTH_ALGO_RSNA_PSK:
                    ret = "WPA2 PSK";
                    break;
                // Any unlisted value, including those between the IHV start and end, gives
                // UNKNOWN.
                default:
                    ret = "UNKNOWN";
                    break;
            }

            return ret;
        }
    }
}
