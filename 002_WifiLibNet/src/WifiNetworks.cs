/*
 * Declares managed mirrors of the native WLAN network structures and enums, plus the wlanapi
 * imports for scanning and listing networks. WlanGetAvailableNetworkList returns a pointer to a
 * native buffer. WLAN_AVAILABLE_NETWORK_LIST's constructor reads that buffer's two 32-bit header
 * fields and then copies each entry into a managed array, which GetListNetworks returns. Each
 * struct layout must match its native counterpart, because entry addresses are computed from
 * Marshal.SizeOf.
 */
using System;
using System.Runtime.InteropServices;
using static WifiLibNet.Constants;
namespace WifiLibNet
{
    public class WifiNetworks
    {
        //Ctors
        public WifiNetworks() { }
        public enum DOT11_BSS_TYPE
        {
            dot11_BSS_type_infrastructure = 1,
            dot11_BSS_type_independent = 2,
            dot11_BSS_type_any = 3

        }
        public enum DOT11_PHY_TYPE
        {
            dot11_phy_type_unknown = 0,
            /// <summary>
            /// dot11_phy_type_any shares the value 0 with unknown, so the two can't be told apart
            /// after conversion.
            /// </summary>
            dot11_phy_type_any = dot11_phy_type_unknown,
            dot11_phy_type_fhss = 1,
            dot11_phy_type_dsss = 2,
            dot11_phy_type_irbaseband = 3,
            dot11_phy_type_ofdm = 4,
            dot11_phy_type_hrdsss = 5,
            dot11_phy_type_erp = 6,
            dot11_phy_type_ht = 7,
            /// <summary>
            /// unchecked lets the unsigned values fit in int: 0x80000000 becomes int.MinValue and
            /// 0xffffffff becomes -1.
            /// </summary>
            dot11_phy_type_IHV_start = unchecked((int)0x80000000),
            dot11_phy_type_IHV_end = unchecked((int)0xffffffff)
        }
        public enum DOT11_AUTH_ALGORITHM
        {

            DOT11_AUTH_ALGO_80211_OPEN = 1,
            DOT11_AUTH_ALGO_80211_SHARED_KEY = 2,
            DOT11_AUTH_ALGO_WPA = 3,
            DOT11_AUTH_ALGO_WPA_PSK = 4,
            DOT11_AUTH_ALGO_WPA_NONE = 5,
            DOT11_AUTH_ALGO_RSNA = 6,
            DOT11_AUTH_ALGO_RSNA_PSK = 7,
            DOT11_AUTH_ALGO_IHV_START = unchecked((int)0x80000000),
            DOT11_AUTH_ALGO_IHV_END = unchecked((int)0xffffffff)
        } ;
        public enum DOT11_CIPHER_ALGORITHM
        {

            DOT11_CIPHER_ALGO_NONE = 0x00,
            DOT11_CIPHER_ALGO_WEP40 = 0x01,
            DOT11_CIPHER_ALGO_TKIP = 0x02,
            DOT11_CIPHER_ALGO_CCMP = 0x04,
            DOT11_CIPHER_ALGO_WEP104 = 0x05,
            /// <summary>
            /// WPA_USE_GROUP and RSN_USE_GROUP share 0x100, so Enum.ToString may show either name
            /// for that value.
            /// </summary>
            DOT11_CIPHER_ALGO_WPA_USE_GROUP = 0x100,      // CCMP for default key
            DOT11_CIPHER_ALGO_RSN_USE_GROUP = 0x100,      // CCMP for default key
            DOT11_CIPHER_ALGO_WEP = 0x101,
            DOT11_CIPHER_ALGO_IHV_START = unchecked((int)0x80000000),
            DOT11_CIPHER_ALGO_IHV_END = unchecked((int)0xffffffff)

        }

        public struct DOT11_SSID
        {
            public UInt32 uSSIDLength;
            /// <summary>
            /// With no CharSet given, default ANSI marshalling reads ucSSID as a fixed 32-byte
            /// field, and uSSIDLength tells how many of those bytes belong to the SSID.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public String ucSSID;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WLAN_AVAILABLE_NETWORK_LIST
        {
            //Nombre des elements dans la liste
            internal UInt32 dwNumberOfItems;
            //Index ou l'on se trouve
            internal UInt32 dwIndex;

            //Tableau des WLAN_AVAILABLE_NETWORK
            internal WLAN_AVAILABLE_NETWORK[] wlanAvailableNetwork;

            public WLAN_AVAILABLE_NETWORK[] GetListNetworks()
            {
                return this.wlanAvailableNetwork;
            }
            internal WLAN_AVAILABLE_NETWORK_LIST(IntPtr ppAvailableNetworkList)
            {
                int offset = 0;

                // Reads the header at offsets 0 and 4, which leaves offset at 8; entry i then
                // starts at 8 + i * Marshal.SizeOf(WLAN_AVAILABLE_NETWORK).
                dwNumberOfItems = (UInt32)Marshal.ReadInt32(ppAvailableNetworkList, CalculateOffset(ref offset, INT32_SZ));
                dwIndex = (UInt32)Marshal.ReadInt32(ppAvailableNetworkList, CalculateOffset(ref offset, INT32_SZ));

                // A count of zero gives an empty array, and the loop is skipped.
                wlanAvailableNetwork = new WLAN_AVAILABLE_NETWORK[dwNumberOfItems];

                for (int i = 0; i < dwNumberOfItems; i++)
                {
                    IntPtr lpNetList = new IntPtr(ppAvailableNetworkList.ToInt64() + (i * Marshal.SizeOf(typeof(WLAN_AVAILABLE_NETWORK))) + offset);
                    // PtrToStructure copies each entry into managed memory, so the array no longer
                    // refers to the native buffer.
                    wlanAvailableNetwork[i] = (WLAN_AVAILABLE_NETWORK)Marshal.PtrToStructure(lpNetList, typeof(WLAN_AVAILABLE_NETWORK));
                }
            }

        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WLAN_AVAILABLE_NETWORK
        {
            /// <summary>
            /// Field order and sizes mirror the native entry; any change alters Marshal.SizeOf and
            /// with it every entry address the list constructor computes.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string strProfileName;
            public DOT11_SSID dot11Ssid;
            public DOT11_BSS_TYPE dot11BssType;
            public UInt32 uNumberOfBssids;
            public bool bNetworkConnectable;
            public UInt32 wlanNotConnectableReason;
            public UInt32 uNumberOfPhyTypes;
            /// <summary>
            /// The array is always marshalled as 8 slots, of which only the first uNumberOfPhyTypes
            /// hold values.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public DOT11_PHY_TYPE[] dot11PhyTypes;
            public bool bMorePhyTypes;
            public UInt32 wlanSignalQuality;
            public bool bSecurityEnabled;
            public DOT11_AUTH_ALGORITHM dot11DefaultAuthAlgorithm;
            public DOT11_CIPHER_ALGORITHM dot11DefaultCipherAlgorithm;
            public UInt32 dwFlags;
            public UInt32 dwReserved;

        }


        public struct WLAN_RAW_DATA
        {
            public int dwDataSize;
            [MarshalAs(UnmanagedType.LPArray)]
            private byte[] DataBlob;
        }

        // information about networks
        [DllImport("wlanapi.dll", SetLastError = true)]
        public static extern UInt32 WlanScan(IntPtr hClientHandle,
            ref Guid pInterfaceGuid, IntPtr pDot11Ssid, IntPtr pIeData, IntPtr pReserved);

        /// <summary>
        /// Sets ppAvailableNetworkList to a native buffer that WLAN_AVAILABLE_NETWORK_LIST's
        /// constructor reads; Scanner compares the return value against E_SUCCESS.
        /// </summary>
        [DllImport("wlanapi.dll", SetLastError = true)]
        public static extern UInt32 WlanGetAvailableNetworkList(
             IntPtr hClientHandle,
              ref Guid pInterfaceGuid,
              UInt32 dwFlags,
              IntPtr pReserved,
              ref IntPtr ppAvailableNetworkList);

    }
}
