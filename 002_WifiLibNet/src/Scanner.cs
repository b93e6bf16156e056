using System;
using static WifiLibNet.Constants;
using static WifiLibNet.WifiInterfaces;
using static WifiLibNet.WifiNetworks;

namespace WifiLibNet
{
   public class Scanner
    {
        /// <summary>
        /// Returns 0 on success, or an IError value or a native status code on failure. networks is
        /// an empty array on every failure path, never null. guid selects the adapter whose visible
        /// networks are listed.
        /// </summary>
        public int ListAvailableNetWorks(out WLAN_AVAILABLE_NETWORK[] networks,Guid guid)
        {
            WLAN_AVAILABLE_NETWORK[] tmpNetWorks = new WLAN_AVAILABLE_NETWORK[0];
            int ret=0;
            // Client version 2 in the low word and 0 in the high word.
            const UInt32 WLAN_API_MAKE_VERSION_2_0 = (((UInt32)0) << 16) | ((UInt32)2);
            UInt32 clientVersion = WLAN_API_MAKE_VERSION_2_0;
            UInt32 negotiatedVersion = 0;
            IntPtr phClientHandle = IntPtr.Zero;
            try
            {
                //Open a handle between this application and the client.
                if (WlanOpenHandle(clientVersion, IntPtr.Zero, out negotiatedVersion, out phClientHandle) == (uint) Constants.IError.E_SUCCESS)
                    {
                    //here we are provided with pointers to the interfaces unmanaged resources needed to manipulate them
                    IntPtr phInterfaceList = IntPtr.Zero;
                    if (WlanEnumInterfaces(phClientHandle, IntPtr.Zero, out phInterfaceList) == (uint) Constants.IError.E_SUCCESS)
                    {
                        //Get informations about each interface :
                        //iterate on the unmanaged memory with phInterfaceList to marshalise all informations
                        //using interface structure
                        WLAN_INTERFACE_INFO_LIST list = new WLAN_INTERFACE_INFO_LIST(phInterfaceList);
                        // The result is discarded here; only the network list for the given guid
                        // is used.
                        list.Get_WLAN_INTERFACES_INFO();
                        IntPtr ppAvailableNetworkList = IntPtr.Zero;
                        // The native status is kept as is, so a failure here returns that raw code
                        // rather than an IError value.
                        uint error = WlanGetAvailableNetworkList(phClientHandle, ref guid, 0, IntPtr.Zero, ref ppAvailableNetworkList);
                        if (error == (uint)Constants.IError.E_SUCCESS)
                        {
                            WLAN_AVAILABLE_NETWORK_LIST AvailableList = new WLAN_AVAILABLE_NETWORK_LIST(ppAvailableNetworkList);
                            tmpNetWorks = AvailableList.GetListNetworks(); 
                        }
                        // The check on ret waits until the handle has been closed, so the handle
                        // is released on this path as well.
                        ret = (int)error;
                    }
                    else
                    {
                        // This assignment is overwritten by the later assignments before
                        // returning.
                        networks = new WLAN_AVAILABLE_NETWORK[0];
                        ret = (int)Constants.IError.E_ENUMERATING_INTERFACES;
                    }
                    //close handle before leaving the windows application
                    if (WlanCloseHandle(phClientHandle, IntPtr.Zero) != (uint) Constants.IError.E_SUCCESS)
                    {
                        // A close failure takes precedence over an earlier list error, and any
                        // networks already read are dropped.
                        networks = new WLAN_AVAILABLE_NETWORK[0];
                        return (int)Constants.IError.E_CLOSSING_HANDLE;
                    }
                    else if(ret != (int)Constants.IError.E_SUCCESS )
                    {
                        networks = new WLAN_AVAILABLE_NETWORK[0];
                        return  ret;
                    }
                    networks = tmpNetWorks;
                    return (int) Constants.IError.E_SUCCESS;
                }
                else
                {
                    networks = new WLAN_AVAILABLE_NETWORK[0];
                    return (int) Constants.IError.E_OPENNIG_HANDLE;
                }
            }
            catch (Exception e)
            {
                // Any exception, including a marshalling fault, is replaced by a generic one that
                // carries the original as its inner exception.
                throw new Exception("Runtime Exception", e);
            }
        }

        /// <summary>
        /// Returns 0 and every adapter on success, or an IError value with an empty array. The
        /// version negotiation and status handling match ListAvailableNetWorks.
        /// </summary>
        public int EnumerateInterfaces(out WLAN_INTERFACE_INFO[] interfaces)
        {
            const UInt32 WLAN_API_MAKE_VERSION_2_0 = (((UInt32)0) << 16) | ((UInt32)2);
            UInt32 clientVersion = WLAN_API_MAKE_VERSION_2_0;
            UInt32 negotiatedVersion = 0;
            IntPtr phClientHandle = IntPtr.Zero;
            try
            {
                //Open a handle between this application and the client.
                if (WlanOpenHandle(clientVersion, IntPtr.Zero, out negotiatedVersion, out phClientHandle) == (uint)Constants.IError.E_SUCCESS)
                {
                    //here we are provided with pointers to the interfaces unmanaged resources needed to manipulate them
                    IntPtr phInterfaceList = IntPtr.Zero;
                    if (WlanEnumInterfaces(phClientHandle, IntPtr.Zero, out phInterfaceList) == (uint)Constants.IError.E_SUCCESS)
                    {
                        //Get informations about each interface :
                        //iterate on the unmanaged memory with phInterfaceList to marshalise all informations
                        //using interface structure

                        WLAN_INTERFACE_INFO_LIST list = new WLAN_INTERFACE_INFO_LIST(phInterfaceList);

                        interfaces = list.Get_WLAN_INTERFACES_INFO();
                    }
                    else
                    {
                        interfaces = new WLAN_INTERFACE_INFO[0];
                        // The open client handle is closed before this error is returned.
                        WlanCloseHandle(phClientHandle, IntPtr.Zero);
                        return (int)Constants.IError.E_ENUMERATING_INTERFACES;
                    }
                    //close handle before leaving the windows application
                    if (WlanCloseHandle(phClientHandle, IntPtr.Zero) != (uint)Constants.IError.E_SUCCESS)
                    {
                        // Interfaces read before a close failure are discarded.
                        interfaces = new WLAN_INTERFACE_INFO[0];
                        return (int)Constants.IError.E_CLOSSING_HANDLE;
                    }
                    return (int)Constants.IError.E_SUCCESS;
                }
                else
                {
                    interfaces = new WLAN_INTERFACE_INFO[0];
                    return (int)Constants.IError.E_OPENNIG_HANDLE;
                }
            }
            catch (Exception e)
            {
                throw new Exception("Runtime Exception", e);
            }
        }
    }
}
