using System;
using System.Runtime.InteropServices;


public struct ChangedAreaM
{
    public long start;
    public long size;
};


namespace Managed
{
    //originally declared in vixDiskLib.h
    public delegate void VixDiskLibGenericLogFunc(System.IntPtr fmt, System.IntPtr va_list);

    // CBT variables describing CBT state

    // Debug: Display status of Changed Block Tracking for a VM's disk storage.
    public enum CBTState
    {
        /// <summary>
        /// Reported when changeTrackingEnabled is absent from the VM properties, so it stays
        /// distinct from CBT_Off.
        /// </summary>
        CBT_Unknown = -1,
        CBT_Off = 0,
        CBT_On = 1,
    };

    /// <summary>
    /// Pairs a source and a destination VM with the per-disk entries that map source disks to
    /// destination disks.
    /// </summary>
    public struct IncrementationContext
    {
        public ReplicationTargets targets;
        public DiskIncrementationContext[] disksInfo;
    };
    public struct DiskIncrementationContext
    {
        public Int32 srcKey;       // index in src.disks (array)
        public Int32 dstKey;       // index in dst.disks (array)
        /// <summary>
        /// Marshaled as an ANSI char pointer, like the VM ids below.
        /// </summary>
        [MarshalAs(UnmanagedType.LPStr)]
        public string changeId;
    };
    public struct ReplicationTargets
    {
        [MarshalAs(UnmanagedType.LPStr)]
        public string srcVmId;
        [MarshalAs(UnmanagedType.LPStr)]
        public string dstVmId;
    };

    // bandwidth KBps I/O info
    [StructLayout(LayoutKind.Explicit, CharSet = CharSet.Auto)]
    public struct IOInfo
    {
        /// <summary>
        /// Explicit offsets place the three 8-byte counters at 72, 80 and 88 bytes into the native
        /// record, back to back.
        /// </summary>
        [FieldOffset(72)]
        public UInt64 ulReadBytes;
        [FieldOffset(80)]
        public UInt64 ulWrittenBytes;
        [FieldOffset(88)]
        public UInt64 ullTotalBytes;
    }
    [StructLayout(LayoutKind.Explicit, CharSet = CharSet.Auto)]
    public struct PerformanceInfo
    {
        [FieldOffset(786)]
        public Managed.IOInfo SourceInfo;
        [FieldOffset(899)]
        public Managed.IOInfo TargetInfo;
    };
}
