using System;
using System.IO;
using Vim25Api;
using Xunit;

namespace Managed.Tests
{
    public class CESXiVMTests : IDisposable
    {
        private readonly string address = Standin.FreeAddress();
        private readonly EsxiHost host;

        public CESXiVMTests()
        {
            // Seeds 1 and 2 give alpha and beta different 64 KiB disk contents; DS2 starts empty
            // and serves as the second clone target.
            Standin.SeedVm(address, "DS1", "alpha", Standin.Pattern(64 * 1024, 1));
            Standin.SeedVm(address, "DS1", "beta", Standin.Pattern(64 * 1024, 2));
            host = Standin.Start(address, "DS1", "DS2");
        }

        public void Dispose()
        {
            host.Stop();
        }

        [Fact]
        public void ConnectChecksTheLogin()
        {
            // One address serves as both source and destination. A wrong password, or an address
            // where no host was started and the stub throws a connect failure, must give false
            // rather than an exception.
            Assert.True(new ESXiReplication().ConnectToSourceServer(address, Standin.User, Standin.Password));
            Assert.True(new ESXiReplication().ConnectToDestinationServer(address, Standin.User, Standin.Password));
            Assert.False(new ESXiReplication().ConnectToSourceServer(address, Standin.User, "wrong"));
            Assert.False(new ESXiReplication().ConnectToDestinationServer(Standin.FreeAddress(), Standin.User, Standin.Password));
        }

        [Fact]
        public void PowerOperationsFollowThePowerState()
        {
            CESXiVM_sharp vm = Standin.Vm(address, "alpha");
            bool tools = true, running = false;

            Assert.True(vm.Start());
            Assert.Equal(VirtualMachinePowerState.poweredOn, vm.state());
            Assert.True(vm.RunningState(ref tools, ref running));
            Assert.False(tools);
            Assert.True(running);

            Assert.True(vm.Pause());
            Assert.Equal(VirtualMachinePowerState.suspended, vm.state());
            Assert.True(vm.RunningState(ref tools, ref running));
            Assert.False(running);

            Assert.True(vm.Stop());
            Assert.Equal(VirtualMachinePowerState.poweredOff, vm.state());
            // Stopping a VM that is already powered off fails and leaves an error that mentions
            // the current state; pausing from poweredOff fails too.
            Assert.False(vm.Stop());
            Assert.Contains("current state", vm.LastError());
            Assert.False(vm.Pause());
        }

        [Fact]
        public void RegisterUnregisterDestroyAndReload()
        {
            CESXiVM_sharp alpha = Standin.Vm(address, "alpha"), beta = Standin.Vm(address, "beta");
            string betaFolder = Path.Combine(Standin.Folder(address, "DS1"), "beta");

            // Unregister(false) removes beta from the inventory, so a lookup by name gives an
            // empty id, but its files stay on DS1.
            Assert.True(beta.Unregister(false));
            Assert.Equal("", alpha.id("beta"));
            Assert.True(File.Exists(Path.Combine(betaFolder, "beta.vmx")));

            string id = alpha.Register("[DS1] beta/beta.vmx", "gamma");
            Assert.Equal(id, alpha.id("gamma"));
            // Registering the same file under the same name a second time gives null instead of an
            // id.
            Assert.Null(alpha.Register("[DS1] beta/beta.vmx", "gamma"));

            CESXiVM_sharp gamma = Standin.Vm(address, "gamma");
            string vmx = Path.Combine(betaFolder, "beta.vmx");
            // The Replace only works because registering as gamma wrote displayName = "gamma" into
            // beta.vmx. name() keeps the old value until Reload makes the host read the edited
            // file.
            File.WriteAllText(vmx, File.ReadAllText(vmx).Replace("displayName = \"gamma\"", "displayName = \"delta\""));
            Assert.Equal("gamma", gamma.name());
            Assert.True(gamma.Reload());
            Assert.Equal("delta", gamma.name());

            // Unregister(true) also deletes the VM folder, and the reloaded name no longer
            // resolves to an id.
            Assert.True(gamma.Unregister(true));
            Assert.False(Directory.Exists(betaFolder));
            Assert.Equal("", alpha.id("delta"));

            // Destroying removes alpha's folder, and the object still bound to it can no longer
            // start.
            Assert.True(alpha.DestroyVM());
            Assert.False(Directory.Exists(Path.Combine(Standin.Folder(address, "DS1"), "alpha")));
            Assert.False(alpha.Start());
        }
    
        [Fact]
        public void CloneCopiesTheVmIntoANewFolder()
        {
            CESXiVM_sharp alpha = Standin.Vm(address, "alpha");

            // The clone gets a folder named after the clone, but its disk keeps the source file
            // name alpha.vmdk, with the same bytes and a different id.
            Assert.True(alpha.Clone("DS1", "alpha-copy"));
            CESXiVM_sharp copy = Standin.Vm(address, "alpha-copy");
            Assert.NotEqual("", copy.id());
            Assert.NotEqual(alpha.id(), copy.id());
            string folder = Standin.Folder(address, "DS1");
            Assert.Equal(File.ReadAllBytes(Path.Combine(folder, "alpha", "alpha.vmdk")),
                         File.ReadAllBytes(Path.Combine(folder, "alpha-copy", "alpha.vmdk")));
            // The same clone name on the same datastore fails with an "already exists" error, yet
            // the same name on DS2 succeeds.
            Assert.False(alpha.Clone("DS1", "alpha-copy"));
            Assert.Contains("already exists", alpha.LastError());

            Assert.True(alpha.Clone("DS2", "alpha-copy"));
            Assert.True(File.Exists(Path.Combine(Standin.Folder(address, "DS2"), "alpha-copy", "alpha.vmdk")));
        }

        [Fact]
        public void InformationAboutTheVm()
        {
            CESXiVM_sharp vm = Standin.Vm(address, "beta");

            Assert.Equal("beta", vm.name());
            Assert.Equal("otherlinux-64", vm.os());
            Assert.Equal("", vm.ip());
            Assert.NotEqual(vm.id("alpha"), vm.id());
            Assert.Equal(vm.id("beta"), vm.id());
            Assert.Equal("", vm.id("nothing"));
            Assert.Equal("ha-datacenter", vm.GetDatacenterName());
            Assert.Equal("default", vm.drsConfig());
        }

        [Fact]
        public void ChangeBlockTrackingSwitch()
        {
            CESXiVM_sharp vm = Standin.Vm(address, "alpha");

            // The seeded .vmx has no ctkEnabled entry and CBT reads as off; turning it on writes
            // ctkEnabled = "TRUE" into the .vmx.
            Assert.Equal(CBTState.CBT_Off, vm.CBT());
            Assert.True(vm.SetCBT(true));
            Assert.Equal(CBTState.CBT_On, vm.CBT());
            Assert.Contains("ctkEnabled = \"TRUE\"", File.ReadAllText(Path.Combine(Standin.Folder(address, "DS1"), "alpha", "alpha.vmx")));
            Assert.True(vm.SetCBT(false));
            Assert.Equal(CBTState.CBT_Off, vm.CBT());
        }

        [Fact]
        public void AddVirtualDiskCreatesTheDiskFile()
        {
            CESXiVM_sharp vm = Standin.Vm(address, "alpha");

            // The first argument is the controller number, as the error for 3 shows, and the last
            // is the size in KB: 2048 gives a file of 2048 * 1024 bytes. Each new disk takes the
            // next _N suffix after the VM name.
            Assert.Equal("[DS1] alpha/alpha_1.vmdk", vm.AddVirtualDisk(0, 1, 2048));
            Assert.Equal(2048 * 1024, new System.IO.FileInfo(Path.Combine(Standin.Folder(address, "DS1"), "alpha", "alpha_1.vmdk")).Length);
            Assert.Equal("[DS1] alpha/alpha_2.vmdk", vm.AddVirtualDisk(0, 2, 1024));

            Assert.Null(vm.AddVirtualDisk(3, 0, 1024));
            Assert.Contains("Couldn't find specified controller: 3", vm.LastError());
        }

        [Fact]
        public void ConfigDataGoesFromOneHostToAnother()
        {
            string other = Standin.FreeAddress();
            // A 4096-byte filler is written into the second host's small datastore before that
            // host starts, and the test expects the uploaded .vmx to land on big.
            Directory.CreateDirectory(Standin.Folder(other, "small"));
            File.WriteAllBytes(Path.Combine(Standin.Folder(other, "small"), "filler"), new byte[4096]);
            EsxiHost second = Standin.Start(other, "small", "big");
            try
            {
                byte[] config = Standin.Vm(address, "alpha").GetConfigData();
                Assert.Equal(File.ReadAllBytes(Path.Combine(Standin.Folder(address, "DS1"), "alpha", "alpha.vmx")), config);

                Vim25Api.ServiceContent sc;
                CESXiVM_sharp copy = new CESXiVM_sharp(Standin.Connect(other, out sc), sc);
                // SetMoref with a null id leaves the object bound to no VM. After the upload, id()
                // matches the lookup of omega, so the call binds the object to the newly
                // registered VM.
                copy.SetMoref(null, other, Standin.User, Standin.Password);
                Assert.True(copy.UploadConfigDataAndRegisterVM("omega", config));
                Assert.Equal(copy.id("omega"), copy.id());
                Assert.Equal("omega", copy.name());
                // memsize 512 comes from alpha's seeded .vmx, which shows that the uploaded bytes
                // are alpha's configuration.
                Assert.Contains("memsize = \"512\"", File.ReadAllText(Path.Combine(Standin.Folder(other, "big"), "omega", "omega.vmx")));
            }
            finally
            {
                second.Stop();
            }
        }
    }
}
