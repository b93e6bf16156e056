/*
 * Ejects the drive named in Globals.TorvaniaDrive in one call and returns success as a bool.
 * SafeEjectSilent first opens the volume exclusively and sends a media-eject control. Only if that
 * does not succeed does it look up the disk's PnP device ID through WMI and ask Config Manager to
 * eject the parent node, then the grandparent. Errors go to OnErrorLog, and exceptions become
 * false.
 */
using Microsoft.Win32.SafeHandles;
using RenlaRio.Tasks;
using System;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;

namespace BravoLin.Utils
{
    /// <summary>
    /// Ejects the drive in Globals.TorvaniaDrive: a media eject on the volume first, then a Plug and
    /// Play eject request. No lock or dismount is done here.
    /// </summary>
    public static class UsbEjectorHelper
    {
        /// <summary>
        /// Optional static sink for messages prefixed with "[UsbEjectorHelper]". While it is unset,
        /// errors are silent.
        /// </summary>
        public static Action<string> OnErrorLog { get; set; }

        // ------------------- IOCTLs y constantes -------------------
        private const uint IOCTL_STORAGE_EJECT_MEDIA = 0x002D4808;
        /// <summary>
        /// These are CreateFile arguments, with the read/write rights cast unchecked because they
        /// exceed int.MaxValue.
        /// </summary>
        private const int OPEN_EXISTING = 3;
        private const int GENERIC_READ = unchecked((int)0x80000000);
        private const int GENERIC_WRITE = unchecked((int)0x40000000);

        // ------------------- WinAPI -------------------
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(
            string lpFileName,
            int dwDesiredAccess,
            int dwShareMode,
            IntPtr lpSecurityAttributes,
            int dwCreationDisposition,
            int dwFlagsAndAttributes,
            IntPtr hTemplateFile);

        /// <summary>
        /// The control code is declared as uint here so that the uint IOCTL constant passes without
        /// a cast.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(
            SafeFileHandle hDevice,
            uint dwIoControlCode,
            IntPtr lpInBuffer,
            int nInBufferSize,
            IntPtr lpOutBuffer,
            int nOutBufferSize,
            out int lpBytesReturned,
            IntPtr lpOverlapped);

        /// <summary>
        /// The Config Manager calls return 0 on success, and callers compare with 0.
        /// </summary>
        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        private static extern int CM_Locate_DevNodeW(out uint pdnDevInst, string pDeviceID, int ulFlags);

        /// <summary>
        /// This gives the parent device node, used to climb from the disk node to its removable
        /// ancestor.
        /// </summary>
        [DllImport("cfgmgr32.dll")]
        private static extern int CM_Get_Parent(out uint pdnDevInst, uint dnDevInst, int ulFlags);

        /// <summary>
        /// On a veto, the type and name say what blocked the eject. The name length passed is the
        /// buffer's capacity.
        /// </summary>
        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        private static extern int CM_Request_Device_EjectW(
            uint dnDevInst, out int pVetoType, StringBuilder pszVetoName, int ulNameLength, int ulFlags);

        // ------------------- EJECCIÓN SILENCIOSA -------------------
        public static bool SafeEjectSilent()
        {
            // Every path ends in a return of true or false. Exceptions are caught below.
            try
            {
                // Globals.TorvaniaDrive must be set beforehand, for example "E:\". A null or empty
                // value fails without touching any device.
                if (string.IsNullOrEmpty(Globals.TorvaniaDrive))
                {
                    LogError("No se ha definido Globals.TorvaniaDrive o está vacío.");
                    return false;
                }

                // "E:\" → "E:"
                string drive = Globals.TorvaniaDrive.TrimEnd('\\');

                // Intento directo al volumen
                using (SafeFileHandle handle = CreateFile(
                    "\\\\.\\" + drive,
                    GENERIC_READ | GENERIC_WRITE,
                    0,
                    IntPtr.Zero,
                    OPEN_EXISTING,
                    0,
                    IntPtr.Zero))
                {
                    // The volume is opened with share mode 0, so it fails while any other handle
                    // to the volume is open. That case is logged and falls through to the PnP
                    // path.
                    if (!handle.IsInvalid)
                    {
                        int bytesReturned;
                        // If the eject control fails, nothing is logged and the PnP fallback runs.
                        if (DeviceIoControl(
                                handle,
                                IOCTL_STORAGE_EJECT_MEDIA,
                                IntPtr.Zero, 0, IntPtr.Zero, 0,
                                out bytesReturned,
                                IntPtr.Zero))
                        {
                            // A successful media eject returns at once, and the PnP path is
                            // skipped.
                            return true;
                        }
                    }
                    else
                    {
                        // The error is read right after the failed open, before later calls can
                        // overwrite it.
                        LogError($"No se pudo abrir el dispositivo {drive} (error {Marshal.GetLastWin32Error()}).");
                    }
                }

                // Fallback: usar CfgMgr32 para el padre PnP
                string pnpDeviceId = GetPnpDeviceIdFromDriveLetter(drive);
                // A null or empty ID means WMI found no disk for the letter or the lookup threw.
                if (string.IsNullOrEmpty(pnpDeviceId))
                {
                    LogError($"No se pudo obtener el PNPDeviceID para la unidad {drive}.");
                    return false;
                }

                uint devInst;
                // A nonzero result means no device node was found, so there is nothing to eject.
                if (CM_Locate_DevNodeW(out devInst, pnpDeviceId, 0) != 0)
                {
                    LogError($"CM_Locate_DevNodeW falló para el dispositivo {pnpDeviceId}.");
                    return false;
                }

                uint target = devInst;
                uint parentInst;
                // If the parent cannot be read, the disk node itself is the target.
                if (CM_Get_Parent(out parentInst, devInst, 0) == 0)
                    target = parentInst;

                // The veto name buffer is reused for both attempts.
                var sb = new StringBuilder(256);
                int veto;
                // The flags are 0. A return of 0 means the eject was accepted.
                if (CM_Request_Device_EjectW(target, out veto, sb, sb.Capacity, 0) == 0)
                    return true;

                uint ancestorInst;
                // The grandparent is tried only after the first request was refused.
                if (CM_Get_Parent(out ancestorInst, target, 0) == 0)
                {
                    // Clearing keeps the first attempt's veto name from mixing into the second.
                    sb.Clear();
                    if (CM_Request_Device_EjectW(ancestorInst, out veto, sb, sb.Capacity, 0) == 0)
                        return true;
                }
                // This logs the veto from the last request made, then falls through to return
                // false.
                LogError($"Expulsión PnP vetada. TipoVeto={veto}, Nombre={sb}");
            }
            catch (Exception ex)
            {
                // This also covers exceptions raised inside the WMI lookup.
                LogError("Error en SafeEjectSilent: " + ex.Message);
            }

            // This is reached on any refused eject and on any caught exception.
            return false;
        }

        // ------------------- Helper: letra → PNPDeviceID -------------------
        private static string GetPnpDeviceIdFromDriveLetter(string driveLetter)
        {
            // It returns the first non-empty PNPDeviceID found, or null when there is no match or
            // WMI throws.
            try
            {
                // Ej.: "E:" o "E:\"
                if (driveLetter.EndsWith("\\"))
                    driveLetter = driveLetter.TrimEnd('\\');

                // Win32_LogicalDisk -> Win32_DiskPartition -> Win32_DiskDrive
                using (var logical = new ManagementObjectSearcher(
                    $"ASSOCIATORS OF {{Win32_LogicalDisk.DeviceID='{driveLetter}'}} " +
                    $"WHERE AssocClass = Win32_LogicalDiskToPartition"))
                {
                    // A drive can map to several partitions, and each is checked in turn.
                    foreach (ManagementObject part in logical.Get())
                    {
                        using (var disks = new ManagementObjectSearcher(
                            $"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{part["DeviceID"]}'}} " +
                            $"WHERE AssocClass = Win32_DiskDriveToDiskPartition"))
                        {
                            // The first disk with a non-empty ID ends the whole search.
                            foreach (ManagementObject disk in disks.Get())
                            {
                                // The ?. guards a property whose value is null.
                                string pnp = disk["PNPDeviceID"]?.ToString();
                                if (!string.IsNullOrEmpty(pnp))
                                    return pnp;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is logged and the method falls through to null, which the caller
                // reports as unresolved.
                LogError("Error obteniendo PNPDeviceID desde WMI: " + ex.Message);
            }

            // A null result sends SafeEjectSilent down its "no PNPDeviceID" failure path.
            return null;
        }

        // ------------------- Logger interno -------------------
        private static void LogError(string msg)
        {
            // Callback exceptions are swallowed so that logging can never break the eject.
            try { OnErrorLog?.Invoke("[UsbEjectorHelper] " + msg); } catch { }
        }
    }
}
