/*
 * Sets up a fresh folder tree under the temp path and starts two EsxiHost instances on free
 * loopback ports, seeding the source with a VM description and a patterned disk. It then runs
 * ESXiReplication's connect, Replicate and Increment calls against them. The exit code is 0 only
 * when both calls return true and the destination disk then matches the source byte for byte.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Managed;
using Vim25Api;

// Does a caller's part: two ESXi host stand-ins on localhost ports, a full replication of a VM, then an increment.
class Program
{
    /// <summary>
    /// Binding to port 0 lets the OS pick an unused loopback port. The listener is stopped at once
    /// so that number can be handed to a host as "localhost:port".
    /// </summary>
    static string FreeAddress()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return "localhost:" + port;
    }

    static int Main()
    {
        string root = Path.Combine(Path.GetTempPath(), "esxi-standin-example");
        if (Directory.Exists(root))
            Directory.Delete(root, true);
        // The VM's folder below is built under this same root and the full source address string,
        // e.g. root/localhost:50123/datastore1/web01.
        Environment.SetEnvironmentVariable("ESXI_STANDIN_ROOT", root);
        string src = FreeAddress(), dst = FreeAddress();

        // the source VM: a .vmx and a disk of 3.5 MiB of known bytes
        string vmFolder = Path.Combine(root, src, "datastore1", "web01");
        Directory.CreateDirectory(vmFolder);
        File.WriteAllLines(Path.Combine(vmFolder, "web01.vmx"), new[] {
            "displayName = \"web01\"", "memsize = \"1024\"", "guestOS = \"debian12-64\"", "uuid.bios = \"56 4d 2a\"",
            "scsi0.present = \"TRUE\"", "scsi0:0.present = \"TRUE\"", "scsi0:0.fileName = \"web01.vmdk\"" });
        byte[] data = new byte[7 * 512 * 1024];
        for (int i = 0; i < data.Length; ++i)
            data[i] = (byte)(i * 7 + i / 4096);
        string srcDisk = Path.Combine(vmFolder, "web01.vmdk");
        File.WriteAllBytes(srcDisk, data);

        EsxiHost srcHost = new EsxiHost(src, "root", "secret", new Dictionary<string, long> { { "datastore1", 1L << 30 } });
        EsxiHost dstHost = new EsxiHost(dst, "root", "secret", new Dictionary<string, long> { { "datastore2", 1L << 30 } });

        ESXiReplication replication = new ESXiReplication();
        Console.WriteLine("connect source {0}: {1}", src, replication.ConnectToSourceServer(src, "root", "secret"));
        Console.WriteLine("connect destination {0}: {1}", dst, replication.ConnectToDestinationServer(dst, "root", "secret"));

        // The same variable goes by ref to Replicate and then to Increment, so whatever the first
        // call leaves in it reaches the second.
        IntPtr context = IntPtr.Zero;
        IntPtr perfInfo = Marshal.AllocHGlobal(1024);
        IntPtr aborted = Marshal.AllocHGlobal(4);
        // AllocHGlobal does not zero its memory, hence the copy of 1024 zero bytes here and the
        // zeroed aborted flag before both are passed to Replicate.
        Marshal.Copy(new byte[1024], 0, perfInfo, 1024);
        Marshal.WriteInt32(aborted, 0);
        // the source host registered the seeded VM at its start, as VM id 1
        bool replicated = replication.Replicate("1", "ha-datacenter", "datastore2", "web01-replica/web01-replica.vmx",
                                                "web01-replica", ref context, true, perfInfo, aborted);
        Console.WriteLine("Replicate: {0}", replicated);
        foreach (string file in Directory.GetFiles(Path.Combine(root, dst, "datastore2", "web01-replica")))
            Console.WriteLine("  {0} ({1} bytes)", Path.GetFileName(file), new System.IO.FileInfo(file).Length);
        // Both offsets, 858 and 874, with their 8 bytes, lie inside the 1024-byte block allocated
        // above.
        Console.WriteLine("  total bytes {0}, read bytes {1}", Marshal.ReadInt64(perfInfo, 874), Marshal.ReadInt64(perfInfo, 858));

        // change some bytes of the source disk, then copy only what changed
        using (FileStream disk = File.OpenWrite(srcDisk))
        {
            // 2,098,152 lies inside the 3,670,016-byte disk, and OpenWrite does not truncate, so
            // four bytes change and the length stays the same.
            disk.Position = 2 * 1024 * 1024 + 1000;
            disk.Write(new byte[] { 0xde, 0xad, 0xbe, 0xef }, 0, 4);
        }
        string dstDisk = Path.Combine(root, dst, "datastore2", "web01-replica", "web01.vmdk");
        Console.WriteLine("destination disk equals source before Increment: {0}",
                          File.ReadAllBytes(dstDisk).SequenceEqual(File.ReadAllBytes(srcDisk)));
        // The && skips Increment when Replicate failed, leaving incremented false.
        bool incremented = replicated && replication.Increment(false, 0, ref context);
        Console.WriteLine("Increment: {0}", incremented);
        bool equal = File.ReadAllBytes(dstDisk).SequenceEqual(File.ReadAllBytes(srcDisk));
        Console.WriteLine("destination disk equals source after Increment: {0}", equal);

        srcHost.Stop();
        dstHost.Stop();
        return replicated && incremented && equal ? 0 : 1;
    }
}
