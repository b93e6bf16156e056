/*
 * Ejects the removable drive labelled TORVANIA in two steps that always both run. EjectTorvania
 * finds the drive and calls SafeDismount, which opens the volume, locks it with limited retries
 * and dismounts it. It then calls TryEjectViaConfigManagerPhysical, which maps the drive letter to
 * a disk PnP device ID through WMI and asks Config Manager to eject the disk's parent node,
 * falling back to the next ancestor. Every failure goes through LogError to the shared static
 * OnErrorLog callback, and nothing is thrown to the caller.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace BravoLin.Utils
{
    /// <summary>
    /// Finds the removable volume labelled TORVANIA, dismounts it, then asks Plug and Play to eject
    /// the device; failures are logged, never thrown.
    /// </summary>
    public static class UsbEjector
    {
        /// <summary>
        /// Optional sink for error text, each message prefixed with "[UsbEjector]". It is static,
        /// so one callback serves all callers; while it is unset, messages are dropped.
        /// </summary>
        public static Action<string> OnErrorLog { get; set; }

        // ------------------- IOCTLs y constantes -------------------
        private const int OPEN_EXISTING = 3;
        /// <summary>
        /// The unchecked casts are needed because these access-right literals exceed int.MaxValue.
        /// </summary>
        private const int GENERIC_READ = unchecked((int)0x80000000);
        private const int GENERIC_WRITE = unchecked((int)0x40000000);
        /// <summary>
        /// SafeDismount sends the lock code before the dismount code on the same handle.
        /// </summary>
        private const int FSCTL_LOCK_VOLUME = 0x00090018;
        private const int FSCTL_DISMOUNT_VOLUME = 0x00090020;
        /// <summary>
        /// These share flags let the volume open even while other processes hold files on it; the
        /// lock step is what then waits for them.
        /// </summary>
        private const int FILE_SHARE_READ = 0x00000001;
        private const int FILE_SHARE_WRITE = 0x00000002;
        private const int FILE_SHARE_DELETE = 0x00000004;
        /// <summary>
        /// This label is compared case-insensitively, and only against removable drives that report
        /// ready.
        /// </summary>
        private const string TORVANIA_VOLUME_LABEL = "TORVANIA";

        // ------------------- WinAPI -------------------
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(string lpFileName, int dwDesiredAccess, int dwShareMode, IntPtr lpSecurityAttributes, int dwCreationDisposition, int dwFlagsAndAttributes, IntPtr hTemplateFile);

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error read the failure code right after a failed
        /// call.
        /// </summary>
        [DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool DeviceIoControl(SafeFileHandle hDevice, int dwIoControlCode, IntPtr lpInBuffer, int nInBufferSize, IntPtr lpOutBuffer, int nOutBufferSize, out int lpBytesReturned, IntPtr lpOverlapped);

        /// <summary>
        /// The Config Manager calls return 0 on success, so every caller compares with 0 rather
        /// than reading a last-error code.
        /// </summary>
        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        private static extern int CM_Locate_DevNodeW(out uint pdnDevInst, string pDeviceID, int ulFlags);

        /// <summary>
        /// This gives the parent node of a device node. The eject code calls it to climb from the
        /// disk node toward the device that can be removed.
        /// </summary>
        [DllImport("cfgmgr32.dll")]
        private static extern int CM_Get_Parent(out uint pdnDevInst, uint dnDevInst, int ulFlags);

        /// <summary>
        /// On a veto, pVetoType and pszVetoName describe what blocked the eject. The buffer length
        /// passed is the StringBuilder's capacity.
        /// </summary>
        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        private static extern int CM_Request_Device_EjectW(uint dnDevInst, out int pVetoType, StringBuilder pszVetoName, int ulNameLength, int ulFlags);

        // ------------------- Función principal -------------------
        public static void EjectTorvania()
        {
            // Everything is wrapped so that the method never throws. Failures only surface through
            // OnErrorLog.
            try
            {
                // 1) Buscar unidad por etiqueta de volumen
                DriveInfo drive = DriveInfo.GetDrives().FirstOrDefault(d => d.DriveType == DriveType.Removable && d.IsReady && string.Equals(d.VolumeLabel, TORVANIA_VOLUME_LABEL, StringComparison.OrdinalIgnoreCase));

                // FirstOrDefault gives null when no drive matches. In that case nothing is
                // dismounted or ejected.
                if (drive == null)
                {
                    LogError("No se encontró ningún dispositivo Torvania conectado.");
                    return;
                }

                // 2) Intentar desmontar volumen (libera los archivos)
                bool dismounted = SafeDismount(drive.Name[0]);

                // 3) Expulsión física segura (sin .bat)
                bool physicalEject = TryEjectViaConfigManagerPhysical(drive.Name.TrimEnd('\\'));

                // drive.Name such as "E:\" gives 'E' to SafeDismount and "E:" to the eject step.
                // The eject is tried even after a failed dismount, and both outcomes are only
                // logged here.
                if (!dismounted)
                    LogError("El volumen no pudo desmontarse correctamente (puede estar en uso).");
                if (!physicalEject)
                    LogError("La expulsión física PnP no se completó correctamente.");
            }
            catch (Exception ex)
            {
                LogError("Error general en EjectTorvania: " + ex.Message);
            }
        }

        // ------------------- Desmontar volumen -------------------
        public static bool SafeDismount(char driveLetter)
        {
            try
            {
                // A drive letter 'E' becomes \\.\E:, which opens the volume device itself rather
                // than its root folder.
                string path = $@"\\.\{driveLetter}:";
                using (SafeFileHandle handle = CreateFile(path,
                    GENERIC_READ | GENERIC_WRITE,
                    FILE_SHARE_READ | FILE_SHARE_WRITE | FILE_SHARE_DELETE,
                    IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero))
                {
                    // An invalid handle means the volume could not be opened. The Win32 error is
                    // read immediately, before any other call can overwrite it.
                    if (handle.IsInvalid)
                    {
                        LogError($"No se pudo abrir el volumen {driveLetter}:\\ (error {Marshal.GetLastWin32Error()}).");
                        return false;
                    }

                    int bytesReturned;
                    // This stays false if every attempt fails, so the check after the loop catches
                    // both running out of tries and an early break.
                    bool locked = false;

                    // 👇 Intenta bloquear hasta 5 veces, es suficiente para pendrives
                    for (int i = 0; i < 5; i++)
                    {
                        locked = DeviceIoControl(handle, FSCTL_LOCK_VOLUME, IntPtr.Zero, 0, IntPtr.Zero, 0, out bytesReturned, IntPtr.Zero);
                        if (locked) break;

                        // Only error 32 or 5 triggers a retry. Any other code ends the loop at
                        // once. Five busy failures sleep 5 × 300 = 1500 ms in total, including a
                        // sleep after the last try.
                        int err = Marshal.GetLastWin32Error();
                        // Si está ocupado, espera un poco más corto (300 ms)
                        if (err == 32 || err == 5) // 32 = ERROR_SHARING_VIOLATION, 5 = ACCESS_DENIED
                            Thread.Sleep(300);
                        else break;
                    }

                    // Dismounting is not attempted without the lock.
                    if (!locked)
                    {
                        LogError($"El volumen {driveLetter}:\\ está ocupado y no se pudo bloquear.");
                        return false;
                    }

                    // The lock belongs to this handle and is released when the using block
                    // disposes it, after the dismount.
                    bool ok = DeviceIoControl(handle, FSCTL_DISMOUNT_VOLUME, IntPtr.Zero, 0, IntPtr.Zero, 0, out bytesReturned, IntPtr.Zero);
                    if (!ok)
                        LogError($"No se pudo desmontar el volumen {driveLetter}:\\ (error {Marshal.GetLastWin32Error()}).");
                    // The result is true only if both the lock and the dismount succeeded.
                    return ok;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from CreateFile or the P/Invoke layer are reported as a failed
                // dismount.
                LogError($"Error al desmontar volumen {driveLetter}: {ex.Message}");
                return false;
            }
        }


        /// <summary>
        /// This expects the drive in "E:" form, without a trailing backslash. It returns true as
        /// soon as one eject request is accepted.
        /// </summary>
        private static bool TryEjectViaConfigManagerPhysical(string driveRoot)
        {
            try
            {
                // A null or empty ID means WMI found no disk behind the letter, or the lookup
                // threw.
                string pnpDeviceId = GetPnpDeviceIdFromDriveLetter(driveRoot);
                if (string.IsNullOrEmpty(pnpDeviceId))
                {
                    LogError("No se pudo resolver el PNPDeviceID desde la unidad " + driveRoot + ".");
                    return false;
                }

                // Localiza el nodo del dispositivo
                if (CM_Locate_DevNodeW(out uint devInst, pnpDeviceId, 0) != 0)
                {
                    // Without a device node there is nothing to send the eject request to.
                    LogError("CM_Locate_DevNodeW falló para " + pnpDeviceId + ".");
                    return false;
                }

                // Intenta expulsar desde el dispositivo (padre)
                uint target = devInst;
                // If the parent cannot be read, the request goes to the disk node itself.
                if (CM_Get_Parent(out uint parentInst, devInst, 0) == 0)
                    target = parentInst;

                // This holds the veto name. The same buffer is cleared and reused for the second
                // attempt.
                var sb = new StringBuilder(256);
                int veto;
                // The flags are 0, so a veto is returned instead of being overridden.
                if (CM_Request_Device_EjectW(target, out veto, sb, sb.Capacity, 0) == 0)
                    return true;

                // Si no, intenta con el ancestro
                if (CM_Get_Parent(out uint ancestorInst, target, 0) == 0)
                {
                    // Clearing the buffer keeps the first attempt's veto name from mixing with the
                    // second one.
                    sb.Clear();
                    if (CM_Request_Device_EjectW(ancestorInst, out veto, sb, sb.Capacity, 0) == 0)
                        return true;
                }

                // Veto type and name come from the last attempt made. If the grandparent lookup
                // failed, they come from the first attempt.
                LogError($"Expulsión PnP vetada. TipoVeto={veto}, Nombre={sb}");
                return false;
            }
            catch (Exception ex)
            {
                // This also catches exceptions thrown from the WMI lookup.
                LogError("Error en expulsión física PnP: " + ex.Message);
                return false;
            }
        }


        /// <summary>
        /// Walks the WMI associations from logical disk to partition to physical disk. It returns
        /// the first non-empty PNPDeviceID, or null when there is no match or an error occurs.
        /// </summary>
        private static string GetPnpDeviceIdFromDriveLetter(string driveLetter)
        {
            try
            {
                // Win32_LogicalDisk.DeviceID has the form "E:", so a trailing backslash would make
                // the query match nothing.
                if (driveLetter.EndsWith("\\"))
                    driveLetter = driveLetter.TrimEnd('\\');

                using (var logical = new ManagementObjectSearcher(
                    $"ASSOCIATORS OF {{Win32_LogicalDisk.DeviceID='{driveLetter}'}} " +
                    $"WHERE AssocClass = Win32_LogicalDiskToPartition"))
                {
                    // There can be several partitions, and each one is checked until a disk with
                    // an ID is found.
                    foreach (ManagementObject part in logical.Get())
                    {
                        using (var disks = new ManagementObjectSearcher(
                            $"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{part["DeviceID"]}'}} " +
                            $"WHERE AssocClass = Win32_DiskDriveToDiskPartition"))
                        {
                            foreach (ManagementObject disk in disks.Get())
                            {
                                // The ?. guards a missing or null property value.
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
                // Errors are logged and turned into a null result, which the caller then reports
                // as unresolved.
                LogError("Error WMI mapping drive→PNP: " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Exceptions from the callback are swallowed, so a faulty logger cannot interrupt
        /// ejection.
        /// </summary>
        private static void LogError(string msg)
        {
            try { OnErrorLog?.Invoke("[UsbEjector] " + msg); } catch { }
        }
    }
}
