using System;
using System.Linq;
using System.Runtime.InteropServices;
using static WifiLibNet.Constants;
namespace WifiLibNet
{
    public class WifiInterfaces
    {
        /// <summary>
        /// The order matters: values 0 to 7 must match the native interface state numbering when
        /// marshalled.
        /// </summary>
        public enum WLAN_INTERFACE_STATE
        {
            wlan_interface_state_not_ready,
            wlan_interface_state_connected,
            wlan_interface_state_ad_hoc_network_formed,
            wlan_interface_state_disconnecting,
            wlan_interface_state_disconnected,
            wlan_interface_state_associating,
            wlan_interface_state_discovering,
            wlan_interface_state_authenticating

        }
           
        /// <summary>
        /// Copies the native interface list into managed memory. The layout is a 4-byte count, a
        /// 4-byte index, and then packed entries.
        /// </summary>
        public struct WLAN_INTERFACE_INFO_LIST
        {
            private int dwNumberOfItems;
            private int dwIndex;
            //WLAN_INTERFACE_INFO structure array
            private WLAN_INTERFACE_INFO[] info;

            //Function to get information about interfaces
            public WLAN_INTERFACE_INFO[] Get_WLAN_INTERFACES_INFO() {
                return this.info;
            }
            //Constructor 
            public WLAN_INTERFACE_INFO_LIST (IntPtr pList) {

                int offset = 0;

                // Number of items in the list
                dwNumberOfItems = Marshal.ReadInt32(pList, CalculateOffset(ref offset, INT32_SZ));
                //Index of current item
                dwIndex = Marshal.ReadInt32(pList, CalculateOffset(ref offset, INT32_SZ));

                // The native count is trusted as is, and a negative value makes this allocation
                // throw.
                info = new WLAN_INTERFACE_INFO[dwNumberOfItems];

                // Iterator
                for (int i = 0; i < dwNumberOfItems; i++) {
                    //IntPtr : compatible memory pointer with C pointer on x86 and x64 architectures
                    IntPtr pItemList = new IntPtr(pList.ToInt64() + (i * Marshal.SizeOf(typeof(WLAN_INTERFACE_INFO))) + offset);
                    //marshal data from an unmanaged block of memory to a managed object.
                    info[i] = (WLAN_INTERFACE_INFO)Marshal.PtrToStructure(pItemList, typeof(WLAN_INTERFACE_INFO));
                }
            }
        }
       private const int WLAN_MAX_NAME_LENGTH = 256;
       /// <summary>
       /// Matches the marshalled size: 16 bytes for the GUID, 512 bytes for 256 UTF-16 chars, and 4
       /// bytes for the state.
       /// </summary>
       private const int WLAN_INTERFACE_INFO_SZ = 532;


        //information about interface
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WLAN_INTERFACE_INFO
        {
            /// <summary>
            /// The field order and the ByValTStr length fix the 532-byte size that the per-item
            /// pointer arithmetic depends on.
            /// </summary>
            public Guid InterfaceGuid; // GUID for the interface, always distinct from those of the other
                                       // interfaces across all the adapters on the computer
                                       [MarshalAs(UnmanagedType.ByValTStr, SizeConst = WLAN_MAX_NAME_LENGTH)]
            // Vendor generated description about the interface and the
            // adapters pertaining to the interface
            public string strInterfaceDescription;
            // Indicates the current status of the interface
            public WLAN_INTERFACE_STATE isState;
        }

        
        [DllImport("wlanapi.dll", SetLastError = true)]
        public static extern UInt32 WlanOpenHandle(UInt32 dwClientVersion,
            IntPtr pReserved, out UInt32 pdwNegotiatedVersion, out IntPtr phClientHandle);

        [DllImport("wlanapi.dll", SetLastError = true)]
        public static extern UInt32 WlanCloseHandle(IntPtr hClientHandle, IntPtr pReserved);

        [DllImport("wlanapi.dll", SetLastError = true)]
        public static extern UInt32 WlanEnumInterfaces(IntPtr hClientHandle, IntPtr pReserved,
                out IntPtr InterfaceInfo);
    }
}
