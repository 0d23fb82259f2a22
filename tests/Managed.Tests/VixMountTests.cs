using System;
using System.IO;
using System.Runtime.InteropServices;
using Vim25Api;
using Xunit;

namespace Managed.Tests
{
    public class VixMountTests : IDisposable
    {
        private readonly string address = Standin.FreeAddress();
        private readonly EsxiHost host;
        private IntPtr connection = IntPtr.Zero, disk = IntPtr.Zero, diskSet = IntPtr.Zero, volumes = IntPtr.Zero;
        private vixDisk.VixDiskLibConnectParams connect = new vixDisk.VixDiskLibConnectParams();

        public VixMountTests()
        {
            Standin.SeedVm(address, "DS1", "vm1", Standin.Pattern(1024 * 1024, 5));
            host = Standin.Start(address, "DS1");
            connect.serverName = address;
            connect.port = 902;
            connect.creds.uid.userName = Standin.User;
            connect.creds.uid.password = Standin.Password;
            connect.credType = (uint)vixDisk.VixDiskLibCredType.VIXDISKLIB_CRED_UID;
            // Connects on port 902 with user-and-password credentials, then opens vm1's disk by
            // datastore path and wraps it in a one-disk set, which must expose exactly one volume.
            Assert.Equal(VixError.VIX_OK, vixDisk.ConnectEx(ref connect, false, null, null, ref connection));
            Assert.Equal(VixError.VIX_OK, vixDisk.Open(connection, "[DS1] vm1/vm1.vmdk", 0, ref disk));
            Assert.Equal(VixError.VIX_OK, vixMount.OpenDiskSet(new[] { disk }, 1, 0, ref diskSet));
            long count = 0;
            Assert.Equal(VixError.VIX_OK, vixMount.GetVolumeHandles(diskSet, ref count, ref volumes));
            Assert.Equal(1, count);
        }

        public void Dispose()
        {
            vixMount.FreeVolumeHandles(volumes);
            Assert.Equal(VixError.VIX_OK, vixMount.CloseDiskSet(diskSet));
            vixDisk.Close(disk);
            host.Stop();
        }

        private vixMount.VixVolumeInfo VolumeInfo()
        {
            IntPtr info = IntPtr.Zero;
            // volumes points to an array of handles, and ReadIntPtr takes the first one. The info
            // is copied into a managed struct before FreeVolumeInfo releases it.
            Assert.Equal(VixError.VIX_OK, vixMount.GetVolumeInfo(Marshal.ReadIntPtr(volumes), ref info));
            vixMount.VixVolumeInfo volume = (vixMount.VixVolumeInfo)Marshal.PtrToStructure(info, typeof(vixMount.VixVolumeInfo));
            vixMount.FreeVolumeInfo(info);
            return volume;
        }

        [Fact]
        public void MountAndDismountAVolume()
        {
            IntPtr info = IntPtr.Zero;
            Assert.Equal(VixError.VIX_OK, vixDisk.GetInfo(disk, ref info));
            // VixDiskLib counts capacity in 512-byte sectors, so the 1 MiB seeded disk gives
            // 1048576 / 512 = 2048.
            Assert.Equal(2048ul, ((vixDisk.VixDiskLibInfo)Marshal.PtrToStructure(info, typeof(vixDisk.VixDiskLibInfo))).capacity);
            vixDisk.FreeInfo(info);
            // The temporary path given to Init as the mount root comes back as the disk set's
            // mountPath.
            Assert.Equal(VixError.VIX_OK, vixMount.Init(vixMount.VIXMNT_VERSION_MAJOR, vixMount.VIXMNT_VERSION_MINOR,
                                                        null, null, null, null, Path.GetTempPath()));
            Assert.Equal(VixError.VIX_OK, vixMount.GetDiskSetInfo(diskSet, ref info));
            Assert.Equal(Path.GetTempPath(),
                         ((vixMount.VixDiskSetInfo)Marshal.PtrToStructure(info, typeof(vixMount.VixDiskSetInfo))).mountPath);
            vixMount.FreeDiskSetInfo(info);
            Assert.Equal(VixError.VIX_OK, vixMount.GetOsInfo(diskSet, ref info));
            // The seeded disk holds only random bytes, and the OS family reads as none.
            Assert.Equal(vixMount.VixOsFamily.VIXMNTAPI_NO_OS,
                         ((vixMount.VixOsInfo)Marshal.PtrToStructure(info, typeof(vixMount.VixOsInfo))).family);
            vixMount.FreeOsInfo(info);
            Assert.False(VolumeInfo().isMounted);

            Assert.Equal(VixError.VIX_OK, vixMount.MountVolume(Marshal.ReadIntPtr(volumes), true));
            vixMount.VixVolumeInfo volume = VolumeInfo();
            Assert.True(volume.isMounted);
            // While mounted, the volume's symbolicLink is the disk file's own path in the
            // datastore folder; dismounting sets it back to null.
            Assert.Equal(Path.Combine(Standin.Folder(address, "DS1"), "vm1", "vm1.vmdk"), volume.symbolicLink);

            Assert.Equal(VixError.VIX_OK, vixMount.DismountVolume(Marshal.ReadIntPtr(volumes), false));
            volume = VolumeInfo();
            Assert.False(volume.isMounted);
            Assert.Null(volume.symbolicLink);

            uint cleanedUp = 0, remaining = 0;
            Assert.Equal(VixError.VIX_OK, vixDisk.Cleanup(ref connect, ref cleanedUp, ref remaining));
            Assert.Equal(1u, cleanedUp); // the connection that was never disconnected
        }

        [Fact]
        public void MountingAMountedVolumeFails()
        {
            Assert.Equal(VixError.VIX_OK, vixMount.MountVolume(Marshal.ReadIntPtr(volumes), true));
            // Mounting a volume that is already mounted returns an error and leaves the volume
            // mounted.
            Assert.NotEqual(VixError.VIX_OK, vixMount.MountVolume(Marshal.ReadIntPtr(volumes), true));
            Assert.True(VolumeInfo().isMounted);
        }
    }
}
