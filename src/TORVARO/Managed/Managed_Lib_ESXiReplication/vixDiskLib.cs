/*
 * Declares P/Invoke bindings and marshalling types for the native VixDiskLib virtual disk library.
 * The constants, enums and structs mirror the native header, so the values and layouts passed to
 * or returned by the entry points line up with native memory. A caller initializes with Init or
 * InitEx, then connects with a VixDiskLibConnectParams to get a connection handle. It opens disks
 * on that connection to get disk handles for Read, Write and GetInfo, then closes the disks,
 * disconnects and calls vixExit. Results allocated natively, such as disk info and error text,
 * come back as IntPtr and are released with their matching Free function.
 */
using System;
using System.Runtime.InteropServices;

namespace Managed
{
    // VixDiskLib_InitEx takes a configFile param, VixDiskLib_init does not
    // These data types and functions are needed to support calling that function
    #region VIXDISKLIB_INIT_EX
    // these constants are defined in vixDiskLib.h
    public class vixDisk
    {
        /// <summary>
        /// Passed as majorVersion and minorVersion to Init and InitEx.
        /// </summary>
        public const UInt32 VIXDISKLIB_VERSION_MAJOR = 1;
        public const UInt32 VIXDISKLIB_VERSION_MINOR = 1;
        // can't marshal enums, so use hardcoded integers instead of enums
        public const Int32 VIXDISKLIB_FLAG_OPEN_UNBUFFERED = (1 << 0);
        /// <summary>
        /// Bit flags combined with OR for Open's flags argument, after a cast to UInt32; for
        /// example, unbuffered plus read-only is 1 | 4 = 5.
        /// </summary>
        public const Int32 VIXDISKLIB_FLAG_OPEN_SINGLE_LINK = (1 << 1);
        public const Int32 VIXDISKLIB_FLAG_OPEN_READ_ONLY = (1 << 2);
        /// <summary>
        /// Read and Write count in sectors, so their buffers need numSectors × 512 bytes; 8 sectors
        /// need a 4096-byte array.
        /// </summary>
        public const Int32 VIXDISKLIB_SECTOR_SIZE = 512;

        // this enum is defined in vixDiskLib.h
        public enum VixDiskLibAdapterType 
        {
            VIXDISKLIB_ADAPTER_IDE = 1,
            /// <summary>
            /// Implicit numbering after IDE = 1 gives BUSLOGIC 2 and LSILOGIC 3; UNKNOWN is 256.
            /// </summary>
            VIXDISKLIB_ADAPTER_SCSI_BUSLOGIC,
            VIXDISKLIB_ADAPTER_SCSI_LSILOGIC,
            VIXDISKLIB_ADAPTER_UNKNOWN = 0x100
        };

        // this enum is defined in vixDiskLib.h
        public enum VixDiskLibCredType : uint 
        {
            VIXDISKLIB_CRED_UID = 1,
            /// <summary>
            /// Implicit numbering gives SESSIONID 2, TICKETID 3 and SSPI 4. The chosen value is
            /// stored as a uint in VixDiskLibConnectParams.credType.
            /// </summary>
            VIXDISKLIB_CRED_SESSIONID,
            VIXDISKLIB_CRED_TICKETID,
            VIXDISKLIB_CRED_SSPI,
            VIXDISKLIB_CRED_UNKNOWN = 0x100
        };

        // These structures are defined in vixDiskLib.h
        [StructLayoutAttribute(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Auto)]
        public struct VixDiskLibConnectParams
        {
            /// <summary>
            /// The LPStr attributes make each string an ANSI char pointer in native memory despite
            /// CharSet.Auto. Pack = 4 aligns members on at most four bytes.
            /// </summary>
            [MarshalAs(UnmanagedType.LPStr)]
            public string vmxSpec;
            [MarshalAs(UnmanagedType.LPStr)]
            public string serverName;
            [MarshalAs(UnmanagedType.U4)]
            public uint credType;
            /// <summary>
            /// Embedded by value, so the whole credential union is laid out inline ahead of port.
            /// </summary>
            public VixDiskLibCreds creds;
            public uint port;
        };


        [StructLayoutAttribute(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct VixDiskLibSessionIdCreds
        {

            [MarshalAsAttribute(UnmanagedType.LPStr)]
            string cookie;

            [MarshalAsAttribute(UnmanagedType.LPStr)]
            string username;

            /* Encrypted (base64) key for vCloud "hybrid" scenario. */
            [MarshalAsAttribute(UnmanagedType.LPStr)]
            string key;
        }

        [StructLayoutAttribute(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct VixDiskLibUidPasswdCreds
        {
            [MarshalAsAttribute(UnmanagedType.LPStr)]
            public string userName;

            [MarshalAsAttribute(UnmanagedType.LPStr)]
            public string password;
        }

        // a union as large as its largest member, VixDiskLibSessionIdCreds: uid and one pointer more
        [StructLayoutAttribute(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct VixDiskLibCreds
        {
            /// <summary>
            /// uid fills the first two pointers of the union.
            /// </summary>
            public VixDiskLibUidPasswdCreds uid;
            /// <summary>
            /// Nothing here assigns it, so it marshals as a null pointer and only pads the union to
            /// its native size.
            /// </summary>
            private IntPtr sessionIdKey;
        }

        /// <summary>
        /// Three private uints, 12 bytes in all. Managed code cannot read them, but the struct
        /// keeps later VixDiskLibInfo fields at their native offsets.
        /// </summary>
        public struct VixDiskLibGeometry
        {
            private uint   cylinders;
            private uint heads;
            private uint sectors;
        };

        /// <summary>
        /// Managed view of the block GetInfo returns, with fields in native order;
        /// parentFileNameHint stays a raw pointer to a native string.
        /// </summary>
        public struct VixDiskLibInfo 
        {
            public VixDiskLibGeometry biosGeo;
            public VixDiskLibGeometry physGeo;
            public UInt64 capacity;
            public VixDiskLibAdapterType adapterType;
            public Int32 numLinks;
            public IntPtr parentFileNameHint;
        };
        #endregion

        // VixDiskLib.h functions
        [DllImport("vixDiskLib.dll", EntryPoint = "VixDiskLib_Init", ExactSpelling = true)]
        public static extern VixError Init(
            UInt32 majorVersion,
            UInt32 minorVersion,
            VixDiskLibGenericLogFunc log,
            VixDiskLibGenericLogFunc warn,
            VixDiskLibGenericLogFunc panic,
            string libDir
            );

        /// <summary>
        /// Log, warn and panic are raw pointers here, so IntPtr.Zero can be passed where Init needs
        /// delegates; configFile is the extra argument.
        /// </summary>
        [DllImport("vixDiskLib.dll", EntryPoint = "VixDiskLib_InitEx", ExactSpelling = true)]
        public static extern VixError InitEx(
           UInt32 majorVersion,
           UInt32 minorVersion,
           IntPtr log,
           IntPtr warn,
           IntPtr panic,
           string libDir,
           string configFile
           );

        [DllImport("vixDiskLib.dll", EntryPoint = "VixDiskLib_Connect", ExactSpelling = true)]
        public static extern VixError Connect(
            ref VixDiskLibConnectParams connectParams,
            ref IntPtr connection
            );

        /// <summary>
        /// Adds a read-only switch, a snapshot reference and a transport mode list to what Connect
        /// takes.
        /// </summary>
        [DllImport("vixDiskLib.dll", EntryPoint = "VixDiskLib_ConnectEx", ExactSpelling = true)]
        public static extern VixError ConnectEx(
            ref VixDiskLibConnectParams connectParams,
            bool ro,
            string snapshotRef,
            string transportModes,
            ref IntPtr connection
            );

        /// <summary>
        /// Binds the same native entry point as ConnectEx, but passes a pointer to a single Int32
        /// where the connection parameters struct would go.
        /// </summary>
        [DllImport("vixDiskLib.dll", EntryPoint = "VixDiskLib_ConnectEx", ExactSpelling = true)]
        public static extern VixError ConnectEx1(
            ref Int32 connectParams,
            bool ro,
            string snapshotRef,
            string transportModes,
            ref IntPtr connection
            );


        /// <summary>
        /// flags takes the VIXDISKLIB_FLAG_* bits. On success diskHandle receives the handle later
        /// given to Read, Write, GetInfo, GetTransportMode and Close.
        /// </summary>
        [DllImport("vixDiskLib.dll", EntryPoint = "VixDiskLib_Open", ExactSpelling = true)]
        public static extern VixError Open(
            IntPtr connection,
            string path,
            UInt32 flags,
            ref IntPtr diskHandle
            );

        [DllImport("vixDiskLib.dll", EntryPoint = "VixDiskLib_Close", ExactSpelling = true)]
        public static extern VixError Close(
            IntPtr diskHandle
            );

        // allocate the byte array via normal marshalling, PInvoke
        // takes care of the conversion.
        [DllImport("vixDiskLib.dll", EntryPoint = "VixDiskLib_Read", ExactSpelling = true)]
        public static extern VixError Read(
            IntPtr diskHandle,
            UInt64 startSector,
            UInt64 numSectors,
            Byte[] readBuffer
        );
        // allocate the byte array via normal marshalling, PInvoke
        // takes care of the conversion.
        [DllImport("vixDiskLib.dll", EntryPoint = "VixDiskLib_Write", ExactSpelling = true)]
        public static extern VixError Write(
            IntPtr diskHandle,
            UInt64 startSector,
            UInt64 numSectors,
            Byte[] writeBuffer
        );


        /// <summary>
        /// On success info points to native memory that must be released with FreeInfo.
        /// </summary>
        [DllImport("vixDiskLib.dll", EntryPoint = "VixDiskLib_GetInfo", ExactSpelling = true)]
        public static extern VixError GetInfo(
            IntPtr diskHandle,
            ref IntPtr info
        );

        [DllImport("vixDiskLib.dll", EntryPoint = "VixDiskLib_FreeInfo", ExactSpelling = true)]
        public static extern void FreeInfo(
            IntPtr info
        );


        // list all available transport modes
        [DllImport("vixDiskLib.dll", EntryPoint = "VixDiskLib_ListTransportModes", ExactSpelling = true)]
        public static extern IntPtr ListTransportModes(
            );

        // list transport mode used for specified disk
        [DllImport("vixDiskLib.dll", EntryPoint = "VixDiskLib_GetTransportMode", ExactSpelling = true)]
        public static extern IntPtr GetTransportMode(
            IntPtr diskHandle
        );


        [DllImport("vixDiskLib.dll", EntryPoint = "VixDiskLib_Disconnect", ExactSpelling = true)]
        public static extern VixError Disconnect(
            IntPtr connection
            );

        /// <summary>
        /// Through the ref counts it reports how many items were cleaned up and how many remain.
        /// </summary>
        [DllImport("vixDiskLib.dll", EntryPoint = "VixDiskLib_Cleanup", ExactSpelling = true)]
        public static extern VixError Cleanup(
            ref VixDiskLibConnectParams connectParams,
            ref UInt32 numCleanedUp,
            ref UInt32 numRemaining
            );

        [DllImport("vixDiskLib.dll", EntryPoint = "VixDiskLib_Exit", ExactSpelling = true)]
        public static extern void vixExit();


        /// <summary>
        /// Returns a pointer to a native string, which must be released with FreeErrorText.
        /// </summary>
        [DllImport("vixDiskLib.dll", EntryPoint = "VixDiskLib_GetErrorText", ExactSpelling = true)]
        public static extern IntPtr GetErrorText(
            UInt64 vixErrorCode,
            IntPtr locale);

        [DllImport("vixDiskLib.dll", EntryPoint = "VixDiskLib_FreeErrorText", ExactSpelling = true)]
        public static extern void FreeErrorText(IntPtr vixErrorMsgPtr);

        /// <summary>
        /// A Unicode message box from user32, separate from the disk library bindings.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int MessageBox(IntPtr hWnd, String text, String caption, uint type);
    }
}
