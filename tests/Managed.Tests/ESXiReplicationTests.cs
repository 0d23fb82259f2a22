using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Vim25Api;
using Xunit;

namespace Managed.Tests
{
    public class ESXiReplicationTests : IDisposable
    {
        private const int DiskSize = 3 * 512 * 1024; // 1.5 MiB: one whole piece and a partial one
        private readonly string src = Standin.FreeAddress(), dst = Standin.FreeAddress();
        private readonly EsxiHost srcHost, dstHost;
        private readonly ESXiReplication replication = new ESXiReplication();
        /// <summary>
        /// These unmanaged buffers are handed to Replicate. perf is 1024 zeroed bytes that are
        /// later read as 64-bit values at byte offsets. aborted is an int that is 0 for a normal
        /// run, and a nonzero value makes the run abort.
        /// </summary>
        private readonly IntPtr perf = Marshal.AllocHGlobal(1024), aborted = Marshal.AllocHGlobal(4);
        /// <summary>
        /// Replicate sets this context, and Increment receives it by ref and may replace it, so
        /// each call reads the latest block.
        /// </summary>
        private IntPtr context = IntPtr.Zero;

        public ESXiReplicationTests()
        {
            Standin.SeedVm(src, "DS1", "vm1", Standin.Pattern(DiskSize, 3));
            srcHost = Standin.Start(src, "DS1");
            dstHost = Standin.Start(dst, "DS2");
            Marshal.Copy(new byte[1024], 0, perf, 1024);
            Marshal.WriteInt32(aborted, 0);
            Assert.True(replication.ConnectToSourceServer(src, Standin.User, Standin.Password));
            Assert.True(replication.ConnectToDestinationServer(dst, Standin.User, Standin.Password));
        }

        public void Dispose()
        {
            srcHost.Stop();
            dstHost.Stop();
        }

        private string SrcDisk { get { return Path.Combine(Standin.Folder(src, "DS1"), "vm1", "vm1.vmdk"); } }
        private string DstFolder { get { return Path.Combine(Standin.Folder(dst, "DS2"), "replica"); } }

        private bool Replicate(string datastore)
        {
            // Each call replicates vm1 to replica/replica.vmx on the given datastore and reuses
            // this instance's context, perf and aborted buffers.
            return replication.Replicate(Standin.Vm(src, "vm1").id(), "ha-datacenter", datastore, "replica/replica.vmx",
                                         "replica", ref context, true, perf, aborted);
        }

        private static DiskIncrementationContext[] Disks(IntPtr context, out ReplicationTargets targets)
        {
            // The context block holds an int disk count at offset 0, then a ReplicationTargets
            // record, then that many DiskIncrementationContext records back to back. With one
            // disk, that disk's record starts at 4 + SizeOf(ReplicationTargets).
            targets = (ReplicationTargets)Marshal.PtrToStructure(context + 4, typeof(ReplicationTargets));
            DiskIncrementationContext[] disks = new DiskIncrementationContext[Marshal.ReadInt32(context)];
            for (int i = 0; i < disks.Length; ++i)
                disks[i] = (DiskIncrementationContext)Marshal.PtrToStructure(
                    context + 4 + Marshal.SizeOf(typeof(ReplicationTargets)) + i * Marshal.SizeOf(typeof(DiskIncrementationContext)),
                    typeof(DiskIncrementationContext));
            return disks;
        }

        private static VirtualMachineFileLayoutEx Layout(string address, string id)
        {
            ServiceContent sc;
            VimService service = Standin.Connect(address, out sc);
            ManagedObjectReference vm = new ManagedObjectReference();
            vm.type = "VirtualMachine";
            vm.Value = id;
            // The layoutEx property is read through a fresh session; its snapshot array lists the
            // snapshots left on that VM.
            return (VirtualMachineFileLayoutEx)CESXiUtils.GetProperties(service, sc, vm, new[] { "layoutEx" })["layoutEx"];
        }

        // the disk library connections to a host that were never disconnected
        private static uint Leftovers(string address)
        {
            vixDisk.VixDiskLibConnectParams connect = new vixDisk.VixDiskLibConnectParams();
            connect.serverName = address;
            connect.port = 902;
            uint cleanedUp = 0, remaining = 0;
            // Cleanup reports in cleanedUp how many connections to this server on port 902 it
            // cleared, so a nonzero sum at the end of a test means one was left open.
            Assert.Equal(VixError.VIX_OK, vixDisk.Cleanup(ref connect, ref cleanedUp, ref remaining));
            return cleanedUp;
        }

        [Fact]
        public void ReplicateCopiesTheVm()
        {
            Assert.True(Replicate("DS2"));

            List<string> vmx = new List<string>(File.ReadAllLines(Path.Combine(DstFolder, "replica.vmx")));
            // The replica's .vmx must drop the source's uuid.bios line and gain uuid.action =
            // "create" and cleanShutdown = "TRUE", while the disk is copied byte for byte.
            Assert.DoesNotContain("uuid.bios = \"42 0a\"", vmx);
            Assert.Contains("uuid.action = \"create\"", vmx);
            Assert.Contains("cleanShutdown = \"TRUE\"", vmx);
            Assert.Equal(File.ReadAllBytes(SrcDisk), File.ReadAllBytes(Path.Combine(DstFolder, "vm1.vmdk")));

            ReplicationTargets targets;
            DiskIncrementationContext[] disks = Disks(context, out targets);
            Assert.Equal(Standin.Vm(src, "vm1").id(), targets.srcVmId);
            Assert.Equal(Standin.Vm(dst, "replica").id(), targets.dstVmId);
            Assert.Single(disks);
            // Both sides report key 2000 for the single seeded disk, and a non-empty change id is
            // stored for the next Increment.
            Assert.Equal(2000, disks[0].srcKey);
            Assert.Equal(2000, disks[0].dstKey);
            Assert.False(string.IsNullOrEmpty(disks[0].changeId));

            // After this first, full copy, both 64-bit values in perf must equal DiskSize. No
            // snapshot stays on the source and no disk connection stays open.
            Assert.Equal(DiskSize, Marshal.ReadInt64(perf, 874));
            Assert.Equal(DiskSize, Marshal.ReadInt64(perf, 858));
            Assert.Empty(Layout(src, targets.srcVmId).snapshot);
            Assert.Equal(0u, Leftovers(src) + Leftovers(dst));
        }

        [Fact]
        public void IncrementCopiesTheChangedAreas()
        {
            Assert.True(Replicate("DS2"));
            ReplicationTargets targets;
            string changeId = Disks(context, out targets)[0].changeId;
            using (FileStream disk = File.OpenWrite(SrcDisk))
            {
                // 1 MiB + 100 falls in the partial second piece of the 1.5 MiB disk, so only that
                // area has changed.
                disk.Position = 1024 * 1024 + 100;
                disk.Write(new byte[] { 1, 2, 3, 4, 5 }, 0, 5);
            }

            // Increment(false, 0) copies the change, stores a new change id and leaves no snapshot
            // on the replica.
            Assert.True(replication.Increment(false, 0, ref context));
            Assert.Equal(File.ReadAllBytes(SrcDisk), File.ReadAllBytes(Path.Combine(DstFolder, "vm1.vmdk")));
            Assert.NotEqual(changeId, Disks(context, out targets)[0].changeId);
            Assert.Empty(Layout(dst, targets.dstVmId).snapshot);

            // Three runs of Increment(true, 1) leave two snapshots on the replica and none on the
            // source.
            for (int i = 0; i < 3; ++i)
                Assert.True(replication.Increment(true, 1, ref context));
            Assert.Equal(2, Layout(dst, targets.dstVmId).snapshot.Length);
            Assert.Empty(Layout(src, targets.srcVmId).snapshot);
            Assert.Equal(0u, Leftovers(src) + Leftovers(dst));
        }

        [Fact]
        public void ReplicateErrorPaths()
        {
            // A replication object with no connections fails both Replicate and Increment.
            Assert.False(new ESXiReplication().Replicate("1", "", "", "a/a.vmx", "a", ref context, true, perf, aborted));
            Assert.False(new ESXiReplication().Increment(false, 0, ref context));

            // An unknown datastore makes Replicate fail without registering a replica on the
            // destination.
            Assert.False(Replicate("nowhere"));
            Assert.Equal("", Standin.Vm(dst, "replica").id("replica"));

            // With the abort flag set before the call, Replicate still returns true, but it leaves
            // no registered replica, no replica folder, no source snapshot and no open disk
            // connection.
            Marshal.WriteInt32(aborted, 1);
            Assert.True(Replicate("DS2"));
            Assert.Equal("", Standin.Vm(dst, "replica").id("replica"));
            Assert.False(Directory.Exists(DstFolder));
            Assert.Empty(Layout(src, Standin.Vm(src, "vm1").id()).snapshot);
            Assert.Equal(0u, Leftovers(src) + Leftovers(dst));
        }
    }
}
