using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Vim25Api;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Managed.Tests
{
    // Starts ESXi host stand-ins on free localhost ports, their datastores under a temporary ESXI_STANDIN_ROOT.
    public static class Standin
    {
        public const string User = "root", Password = "secret";

        static Standin()
        {
            // The random Guid suffix gives each test process its own root, and Folder reads the
            // same variable back.
            Environment.SetEnvironmentVariable("ESXI_STANDIN_ROOT",
                Path.Combine(Path.GetTempPath(), "esxi-standin-tests-" + Guid.NewGuid().ToString("N")));
        }

        public static string FreeAddress()
        {
            // Binding port 0 makes the OS choose an unused loopback port, which is read back and
            // released; the result has the form localhost:PORT.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "localhost:" + port;
        }

        public static string Folder(string address, string datastore)
        {
            return Path.Combine(Environment.GetEnvironmentVariable("ESXI_STANDIN_ROOT"), address, datastore);
        }

        // a VM folder with its .vmx and one raw disk on scsi0:0
        public static void SeedVm(string address, string datastore, string name, byte[] disk, string extra = "")
        {
            string folder = Path.Combine(Folder(address, datastore), name);
            Directory.CreateDirectory(folder);
            // The tests rely on these entries: displayName, memsize 512, guestOS otherlinux-64,
            // the uuid.bios line and a disk file named after the VM. extra is appended after them.
            File.WriteAllText(Path.Combine(folder, name + ".vmx"),
                "displayName = \"" + name + "\"\nmemsize = \"512\"\nguestOS = \"otherlinux-64\"\nuuid.bios = \"42 0a\"\n" +
                "scsi0.present = \"TRUE\"\nscsi0:0.present = \"TRUE\"\nscsi0:0.fileName = \"" + name + ".vmdk\"\n" + extra);
            File.WriteAllBytes(Path.Combine(folder, name + ".vmdk"), disk);
        }

        public static byte[] Pattern(int length, int seed)
        {
            byte[] data = new byte[length];
            // A fixed seed gives the same bytes on every run, and different seeds give different
            // disk contents.
            new Random(seed).NextBytes(data);
            return data;
        }

        public static EsxiHost Start(string address, params string[] datastores)
        {
            Dictionary<string, long> capacities = new Dictionary<string, long>();
            foreach (string datastore in datastores)
                capacities[datastore] = 1L << 30;
            return new EsxiHost(address, User, Password, capacities);
        }

        // connects as a caller of CESXiVM_sharp does
        public static VimService Connect(string address, out ServiceContent sc)
        {
            VimService service = new VimService();
            service.Url = "https://" + address + "/sdk";
            service.CookieContainer = new CookieContainer();
            ManagedObjectReference si = new ManagedObjectReference();
            si.type = "ServiceInstance";
            si.Value = "ServiceInstance";
            sc = service.RetrieveServiceContent(si);
            service.Login(sc.sessionManager, User, Password, null);
            return service;
        }

        public static CESXiVM_sharp Vm(string address, string name)
        {
            ServiceContent sc;
            VimService service = Connect(address, out sc);
            CESXiVM_sharp vm = new CESXiVM_sharp(service, sc);
            // id(name) looks the VM up through the new session before SetMoref binds the object to
            // it; an unknown name gives an empty id.
            vm.SetMoref(vm.id(name), address, User, Password);
            return vm;
        }
    }
}
