/*
 * Binds the native VixMntapi volume-mounting library and wraps its calls. OpenDiskSet groups disk
 * handles opened through VixDiskLib into a disk set. The disk set yields OS info and volume
 * handles, and each volume can be mounted, queried and dismounted before the handles, info blocks
 * and disk set are freed and closed. Each wrapper calls its native function while holding a lock
 * on typeof(vixMount), so calls made through the wrappers run one at a time across threads. Init
 * and vixExit are called directly, outside that lock.
 */
using System;
using System.Runtime.InteropServices;

namespace Managed
{
    // these constants are defined in vixDiskMount.h
    public class vixMount
    {
        /// <summary>
        /// Passed as majorVersion and minorVersion to Init.
        /// </summary>
        public const UInt32 VIXMNT_VERSION_MAJOR = 1;
        public const UInt32 VIXMNT_VERSION_MINOR = 0;
        // additional volume flags for VixMntapi_DismountVolumeEx()
        public const Int64 DDD_RAW_TARGET_PATH = 0x00000001;
        /// <summary>
        /// Powers of two, combined with OR; for example, removing a definition with exact matching
        /// is 2 | 4 = 6.
        /// </summary>
        public const Int64 DDD_REMOVE_DEFINITION = 0x00000002;
        public const Int64 DDD_EXACT_MATCH_ON_REMOVE = 0x00000004;
        public const Int64 DDD_NO_BROADCAST_SYSTEM = 0x00000008;


        // these data types are defined in vixDiskMount.h
        public enum VixOsFamily
        {
            /// <summary>
            /// Explicit values with a gap: 0 and 1, then 255 for any other family.
            /// </summary>
            VIXMNTAPI_NO_OS = 0,
            VIXMNTAPI_WINDOWS = 1,
            VIXMNTAPI_OTHER = 255,
        }

        public enum VixVolumeType
        {
            /// <summary>
            /// Numbered 0 through 4 in declaration order.
            /// </summary>
            VIXMNTAPI_UNKNOWN_VOLTYPE = 0,
            VIXMNTAPI_BASIC_PARTITION,
            VIXMNTAPI_GPT_PARTITION,
            VIXMNTAPI_DYNAMIC_VOLUME,
            VIXMNTAPI_LVM_VOLUME,
        };

        // structures defined in vixDiskMount.h
        public struct VixDiskSetInfo
        {
            public Int64 openFlags;
            public String mountPath;
        };

        public struct VixOsInfo
        {
            public VixOsFamily family;
            public uint majorVersion;
            public uint minorVersion;
            public bool osIs64Bit;
            public string vendor;
            public string edition;
            public string osFolder;
        };

        public struct VixVolumeInfo
        {
            public VixVolumeType type;
            public bool isMounted;
            public string symbolicLink;
            public int numGuestMountPoints;
            public string inGuestMountPoints;
        }

        #region Wrapper functions

        // Call one of these instead of the Native versions
        public static VixError MountVolume(System.IntPtr volumeHandle, bool ro)
        {
            // The lock is on the type object, so any other code that locks typeof(vixMount) shares
            // it. ro selects a read-only mount.
            lock (typeof(vixMount))
            {
                return VixMntapi_MountVolume(volumeHandle, ro);
            }
        }

        public static VixError DismountVolume(System.IntPtr volumeHandle, bool force)
        {
            lock (typeof(vixMount))
            {
                return VixMntapi_DismountVolume(volumeHandle, force);
            }
        }

        public static VixError GetDiskSetInfo(IntPtr diskSetHandle, ref IntPtr diskSetInfo)
        {
            lock (typeof(vixMount))
            {
                return VixMntapi_GetDiskSetInfo(diskSetHandle, ref diskSetInfo);
            }
        }

        /// <summary>
        /// Releases the block from GetDiskSetInfo. The native free is private, so this locked
        /// wrapper is the only way to reach it.
        /// </summary>
        public static void FreeDiskSetInfo(IntPtr diskSetInfo)
        {
            lock (typeof(vixMount))
            {
                VixMntapi_FreeDiskSetInfo(diskSetInfo);
            }
        }

        public static VixError GetVolumeInfo(System.IntPtr volumeHandle, ref System.IntPtr info)
        {
            lock (typeof(vixMount))
            {
                return VixMntapi_GetVolumeInfo(volumeHandle, ref info);
            }
        }
        public static void FreeVolumeInfo(System.IntPtr volumeInfo)
        {
            lock (typeof(vixMount))
            {
                VixMntapi_FreeVolumeInfo(volumeInfo);
            }
        }

        /// <summary>
        /// Releases the native handle array produced by GetVolumeHandles.
        /// </summary>
        public static void FreeVolumeHandles(IntPtr volumeHandles)
        {
            lock (typeof(vixMount))
            {
                VixMntapi_FreeVolumeHandles(volumeHandles);
            }
        }

        public static VixError GetOsInfo(IntPtr diskSet, ref IntPtr info)
        {
            lock (typeof(vixMount))
            {
                return VixMntapi_GetOsInfo(diskSet, ref info);
            }
        }

        public static void FreeOsInfo(IntPtr osInfo)
        {
            lock (typeof(vixMount))
            {
                VixMntapi_FreeOsInfo(osInfo);
            }
        }

        /// <summary>
        /// On success numberOfVolumes receives the count, and volumeHandles a native array of that
        /// many handles, to be released with FreeVolumeHandles.
        /// </summary>
        public static VixError GetVolumeHandles(IntPtr diskSet, ref Int64 numberOfVolumes, ref IntPtr volumeHandles)
        {
            lock (typeof(vixMount))
            {
                return VixMntapi_GetVolumeHandles(diskSet, ref numberOfVolumes, ref volumeHandles);
            }
        }

        /// <summary>
        /// diskHandles holds numberOfDisks handles from VixDiskLib's Open. On success diskset
        /// receives the handle used by GetDiskSetInfo, GetOsInfo, GetVolumeHandles and
        /// CloseDiskSet.
        /// </summary>
        public static VixError OpenDiskSet(IntPtr[] diskHandles, Int32 numberOfDisks, UInt32 openMode, ref IntPtr diskset)
        {
            lock (typeof(vixMount))
            {
                return VixMntapi_OpenDiskSet(diskHandles, numberOfDisks, openMode, ref diskset);
            }
        }

        /// <summary>
        /// Closes the disk set from OpenDiskSet. The native close is private, so only this locked
        /// wrapper reaches it.
        /// </summary>
        public static VixError CloseDiskSet(IntPtr diskset)
        {
            lock (typeof(vixMount))
            {
                return VixMntapi_CloseDiskSet(diskset);
            }
        }

        #endregion

        #region Native functions

// P/Invoke the native functions

[DllImport("vixMntapi.dll", EntryPoint = "VixMntapi_Init", ExactSpelling = true)]
public static extern VixError Init(
uint majorVersion,
uint minorVersion,
VixDiskLibGenericLogFunc log,
VixDiskLibGenericLogFunc warn,
VixDiskLibGenericLogFunc panic,
string libDir,
string tmpDir);

/// <summary>
/// Ends library use begun with Init. It is called directly, outside the lock.
/// </summary>
[DllImport("vixMntapi.dll", EntryPoint = "VixMntapi_Exit", ExactSpelling = true)]
public static extern void vixExit();

/// <summary>
/// This and several other natives are public as well, so a direct call bypasses the wrappers' lock.
/// </summary>
[DllImport("vixMntapi.dll", EntryPoint = "VixMntapi_OpenDiskSet", ExactSpelling = true)]
public static extern VixError VixMntapi_OpenDiskSet(IntPtr[] diskHandles, Int32 numberOfDisks, UInt32 openMode, ref IntPtr diskset);

[DllImport("vixMntapi.dll", EntryPoint = "VixMntapi_GetDiskSetInfo", ExactSpelling = true)]
public static extern VixError VixMntapi_GetDiskSetInfo(IntPtr diskSetHandle, ref IntPtr diskSetInfo);

[DllImport("vixMntapi.dll", EntryPoint = "VixMntapi_FreeDiskSetInfo", ExactSpelling = true)]
private static extern void VixMntapi_FreeDiskSetInfo(IntPtr diskSetInfo);

[DllImport("vixMntapi.dll", EntryPoint = "VixMntapi_GetOsInfo", ExactSpelling = true)]
public static extern VixError VixMntapi_GetOsInfo(IntPtr diskSet, ref IntPtr info);

[DllImport("vixMntapi.dll", EntryPoint = "VixMntapi_FreeOsInfo", ExactSpelling = true)]
private static extern void VixMntapi_FreeOsInfo(IntPtr osInfo);

[DllImport("vixMntapi.dll", EntryPoint = "VixMntapi_GetVolumeHandles", ExactSpelling = true)]
public static extern VixError VixMntapi_GetVolumeHandles(IntPtr diskSet, ref Int64 numberOfVolumes, ref IntPtr volumeHandles);

[DllImport("vixMntapi.dll", EntryPoint = "VixMntapi_MountVolume", ExactSpelling = true)]
public static extern VixError VixMntapi_MountVolume(IntPtr volumeHandle, bool ro);

[DllImport("vixMntapi.dll", EntryPoint = "VixMntapi_DismountVolume", ExactSpelling = true)]
public static extern VixError VixMntapi_DismountVolume(IntPtr volumeHandle, bool force);

[DllImport("vixMntapi.dll", EntryPoint = "VixMntapi_GetVolumeInfo", ExactSpelling = true)]
public static extern VixError VixMntapi_GetVolumeInfo(IntPtr volumeHandle, ref IntPtr info);

[DllImport("vixMntapi.dll", EntryPoint = "VixMntapi_FreeVolumeInfo", ExactSpelling = true)]
private static extern void VixMntapi_FreeVolumeInfo(IntPtr volumeInfo);

[DllImport("vixMntapi.dll", EntryPoint = "VixMntapi_FreeVolumeHandles", ExactSpelling = true)]
private static extern void VixMntapi_FreeVolumeHandles(IntPtr volumeHandles);

[DllImport("vixMntapi.dll", EntryPoint = "VixMntapi_CloseDiskSet", ExactSpelling = true)]
private static extern VixError VixMntapi_CloseDiskSet(IntPtr diskset);

        #endregion

    }
}
