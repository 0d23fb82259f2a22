// Stand-in for a standalone VMware ESXi host, in-process (see shared design notes and README): its inventory, VMs
// kept in .vmx files, tasks, snapshots with Changed Block Tracking, and the HTTPS datastore service (/folder).
// Datastore DS of host H:P is the folder $ESXI_STANDIN_ROOT/H:P/DS/; disk files are raw data.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Services.Protocols;

namespace Vim25Api
{
    public class EsxiHost
    {
        // made by stubs/setup-cert.sh
        public const string CertificateFile = "/usr/local/share/esxi-standin/localhost.pfx";
        private const int Block = 64 * 1024;
        private static Dictionary<string, EsxiHost> hosts = new Dictionary<string, EsxiHost>();

        private class Snapshot
        {
            public ManagedObjectReference mor;
            public VirtualHardware hardware;
        }

        private class Vm
        {
            public ManagedObjectReference mor;
            public string ds, path;
            public Dictionary<string, string> config;
            public VirtualMachinePowerState power;
            public List<Snapshot> snapshots = new List<Snapshot>();
            // block fingerprints of a disk by changeId
            public Dictionary<string, string[]> blocks = new Dictionary<string, string[]>();
        }

        private string address, user, password, root;
        private Dictionary<string, long> datastores;
        private List<Vm> vms = new List<Vm>();
        private Dictionary<string, TaskInfo> tasks = new Dictionary<string, TaskInfo>();
        private Dictionary<string, string[]> views = new Dictionary<string, string[]>();
        private int next;
        private TcpListener listener;
        private X509Certificate2 certificate;

        public EsxiHost(string address, string user, string password, Dictionary<string, long> datastores)
        {
            this.address = address;
            this.user = user;
            this.password = password;
            this.datastores = datastores;
            root = Path.Combine(Environment.GetEnvironmentVariable("ESXI_STANDIN_ROOT"), address);
            foreach (string ds in datastores.Keys)
            {
                Directory.CreateDirectory(Path.Combine(root, ds));
                foreach (string vmx in Directory.GetFiles(Path.Combine(root, ds), "*.vmx", SearchOption.AllDirectories))
                    RegisterVM("[" + ds + "] " + vmx.Substring(Path.Combine(root, ds).Length + 1), null);
            }
            certificate = new X509Certificate2(CertificateFile, "standin");
            listener = new TcpListener(IPAddress.Loopback, new Uri("https://" + address).Port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
            lock (hosts)
                hosts[address] = this;
        }

        public void Stop()
        {
            lock (hosts)
                hosts.Remove(address);
            listener.Stop();
        }

        public static EsxiHost Find(string url)
        {
            EsxiHost host;
            lock (hosts)
                return hosts.TryGetValue(new Uri(url).Authority, out host) ? host : null;
        }

        /// <summary>
        /// Every fault here is a plain SoapException with the server fault code and only a message.
        /// ESXi instead puts a typed fault, such as InvalidLogin, ManagedObjectNotFound or
        /// FileAlreadyExists, in the SOAP detail.
        /// </summary>
        private static Exception Fault(string message)
        {
            return new SoapException(message, SoapException.ServerFaultCode);
        }

        private static ManagedObjectReference Ref(string type, string value)
        {
            ManagedObjectReference mor = new ManagedObjectReference();
            mor.type = type;
            mor.Value = value;
            return mor;
        }

        public ServiceContent RetrieveServiceContent()
        {
            // Only these six references are set in this stub. ESXi also fills about, searchIndex,
            // authorizationManager and the other manager references.
            ServiceContent sc = new ServiceContent();
            sc.rootFolder = Ref("Folder", "ha-folder-root");
            sc.propertyCollector = Ref("PropertyCollector", "ha-property-collector");
            sc.viewManager = Ref("ViewManager", "ViewManager");
            sc.sessionManager = Ref("SessionManager", "ha-sessionmgr");
            sc.fileManager = Ref("FileManager", "ha-nfc-file-manager");
            sc.virtualDiskManager = Ref("VirtualDiskManager", "ha-vdiskmanager");
            return sc;
        }

        public UserSession Login(string userName, string pass)
        {
            if (userName != user || pass != password)
                throw Fault("Cannot complete login due to an incorrect user name or password.");
            // Only userName is set in this stub. The UserSession from ESXi also carries key,
            // loginTime and the other session fields.
            UserSession session = new UserSession();
            session.userName = userName;
            return session;
        }

        // Tasks finish before the call returns; the task's info holds the state, the result or the error's message.
        public ManagedObjectReference Task(Func<object> work)
        {
            TaskInfo info = new TaskInfo();
            try
            {
                lock (this)
                    info.result = work();
                info.state = TaskInfoState.success;
                info.progress = 100;
            }
            catch (Exception ex)
            {
                info.state = TaskInfoState.error;
                info.error = new LocalizedMethodFault();
                info.error.localizedMessage = ex.Message;
            }
            lock (this)
            {
                tasks["haTask-" + ++next] = info;
                return Ref("Task", "haTask-" + next);
            }
        }

        #region Inventory and properties

        private ManagedObjectReference DsRef(string name)
        {
            return Ref("Datastore", name);
        }

        public ManagedObjectReference CreateContainerView(string[] types)
        {
            lock (this)
            {
                views["view-" + ++next] = types;
                return Ref("ContainerView", "view-" + next);
            }
        }

        private List<ManagedObjectReference> Objects(string[] types)
        {
            List<ManagedObjectReference> all = new List<ManagedObjectReference>();
            all.Add(Ref("Datacenter", "ha-datacenter"));
            all.Add(Ref("ComputeResource", "ha-compute-res"));
            all.Add(Ref("ResourcePool", "ha-root-pool"));
            foreach (string ds in datastores.Keys)
                all.Add(DsRef(ds));
            foreach (Vm vm in vms)
                all.Add(vm.mor);
            // An empty type list matches no object here. On ESXi, an empty list given to
            // CreateContainerView means all types. The view here also has no container or
            // recursive flag.
            return all.FindAll(delegate(ManagedObjectReference mor) { return Array.IndexOf(types, mor.type) >= 0; });
        }

        public ObjectContent[] RetrieveProperties(PropertyFilterSpec[] specSet)
        {
            lock (this)
            {
                List<ObjectContent> result = new List<ObjectContent>();
                // This stub expands a ContainerView into its objects directly and ignores
                // ObjectSpec.skip and selectSet. The real PropertyCollector reaches other objects
                // only through the traversal specs it is given.
                foreach (PropertyFilterSpec spec in specSet)
                    foreach (ObjectSpec os in spec.objectSet)
                        foreach (ManagedObjectReference mor in os.obj.type == "ContainerView"
                                     ? Objects(views[os.obj.Value]) : new List<ManagedObjectReference> { os.obj })
                            foreach (PropertySpec ps in spec.propSet)
                            {
                                if (ps.type != mor.type)
                                    continue;
                                List<DynamicProperty> props = new List<DynamicProperty>();
                                foreach (string path in ps.pathSet)
                                {
                                    DynamicProperty dp = new DynamicProperty();
                                    dp.name = path;
                                    dp.val = Property(mor, path);
                                    // an unset property is left out, as the real host does
                                    if (dp.val != null)
                                        props.Add(dp);
                                }
                                ObjectContent oc = new ObjectContent();
                                oc.obj = mor;
                                oc.propSet = props.ToArray();
                                result.Add(oc);
                            }
                return result.ToArray();
            }
        }

        private object Property(ManagedObjectReference mor, string path)
        {
            switch (mor.type + ":" + mor.Value + ":" + path)
            {
                case "Folder:ha-folder-root:childEntity":
                    return new[] { Ref("Datacenter", "ha-datacenter") };
                case "Folder:ha-folder-host:childEntity":
                    return new[] { Ref("ComputeResource", "ha-compute-res") };
                case "Folder:ha-folder-vm:childEntity":
                    return vms.ConvertAll(delegate(Vm vm) { return vm.mor; }).ToArray();
                case "Folder:ha-folder-vm:parent":
                case "Folder:ha-folder-host:parent":
                case "Folder:ha-folder-datastore:parent":
                    return Ref("Datacenter", "ha-datacenter");
                case "Datacenter:ha-datacenter:name":
                    return "ha-datacenter";
                case "Datacenter:ha-datacenter:parent":
                    return Ref("Folder", "ha-folder-root");
                case "Datacenter:ha-datacenter:vmFolder":
                    return Ref("Folder", "ha-folder-vm");
                case "Datacenter:ha-datacenter:hostFolder":
                    return Ref("Folder", "ha-folder-host");
                case "Datacenter:ha-datacenter:datastore":
                    return new List<string>(datastores.Keys).ConvertAll(DsRef).ToArray();
                case "ComputeResource:ha-compute-res:host":
                    return new[] { Ref("HostSystem", "ha-host") };
                case "ComputeResource:ha-compute-res:resourcePool":
                    return Ref("ResourcePool", "ha-root-pool");
                case "ResourcePool:ha-root-pool:name":
                    return "Resources";
            }
            if (mor.type == "Task")
                return tasks[mor.Value];
            if (mor.type == "Datastore")
                return DatastoreProperty(mor.Value, path);
            if (mor.type == "VirtualMachineSnapshot" && path == "config.hardware")
                return FindSnapshot(mor).hardware;
            if (mor.type == "VirtualMachine")
                return VmProperty(FindVm(mor), path);
            // A path this code does not know gives null here, so it is simply left out of the
            // result. ESXi rejects a property path that the type does not have with an
            // InvalidProperty fault.
            return null;
        }

        private object DatastoreProperty(string name, string path)
        {
            if (!datastores.ContainsKey(name))
                throw Fault("The object 'vim.Datastore:" + name + "' has already been deleted or has not been completely created");
            switch (path)
            {
                case "name":
                    return name;
                case "parent":
                    return Ref("Folder", "ha-folder-datastore");
                case "browser":
                    return Ref("HostDatastoreBrowser", "ha-datastore-browser");
                case "summary":
                    // Only freeSpace is filled here. The DatastoreSummary from ESXi also holds
                    // capacity, name, type, url and accessible.
                    DatastoreSummary summary = new DatastoreSummary();
                    summary.freeSpace = datastores[name];
                    foreach (string file in Directory.GetFiles(Path.Combine(root, name), "*", SearchOption.AllDirectories))
                        summary.freeSpace -= new System.IO.FileInfo(file).Length;
                    return summary;
            }
            return null;
        }

        private object VmProperty(Vm vm, string path)
        {
            switch (path)
            {
                case "name":
                case "config.name":
                    return Config(vm, "displayName");
                case "parent":
                    return Ref("Folder", "ha-folder-vm");
                case "datastore":
                    return new[] { DsRef(vm.ds) };
                case "storage.perDatastoreUsage":
                    VirtualMachineUsageOnDatastore usage = new VirtualMachineUsageOnDatastore();
                    usage.datastore = DsRef(vm.ds);
                    return new[] { usage };
                case "config.files.vmPathName":
                    return "[" + vm.ds + "] " + vm.path;
                case "config.changeTrackingEnabled":
                    return Tracking(vm);
                case "config.hardware.memoryMB":
                    return Config(vm, "memsize") == null ? null : (object)int.Parse(Config(vm, "memsize"));
                case "config.hardware":
                    return Hardware(vm, null);
                case "guest.guestFullName":
                    return Config(vm, "guestOS");
                case "guest.guestState":
                    return vm.power == VirtualMachinePowerState.poweredOn ? "running" : "notRunning";
                case "guest.toolsStatus":
                    // This is a fixed value in this stub, whatever the VM. ESXi reports the
                    // guest's actual tools status.
                    return VirtualMachineToolsStatus.toolsNotInstalled;
                case "runtime.powerState":
                    return vm.power;
                case "layoutEx":
                    return Layout(vm);
            }
            return null;
        }

        private VirtualHardware Hardware(Vm vm, Dictionary<int, string> changeIds)
        {
            List<VirtualDevice> devices = new List<VirtualDevice>();
            foreach (KeyValuePair<string, string> line in vm.config)
            {
                Match m = Regex.Match(line.Key, @"^scsi(\d+)\.present$");
                if (m.Success && line.Value.ToUpper() == "TRUE")
                {
                    VirtualController controller = new VirtualController();
                    controller.key = 1000 + int.Parse(m.Groups[1].Value);
                    controller.deviceInfo = new Description();
                    controller.deviceInfo.label = "SCSI controller " + m.Groups[1].Value;
                    devices.Add(controller);
                }
            }
            int n = 0;
            foreach (KeyValuePair<int, string> file in Disks(vm))
            {
                VirtualDisk disk = new VirtualDisk();
                disk.key = file.Key;
                disk.controllerKey = 1000 + (file.Key - 2000) / 16;
                disk.unitNumber = (file.Key - 2000) % 16;
                disk.deviceInfo = new Description();
                disk.deviceInfo.label = "Hard disk " + ++n;
                string local = LocalPath(file.Value);
                disk.capacityInKB = File.Exists(local) ? new System.IO.FileInfo(local).Length / 1024 : 0;
                VirtualDiskFlatVer2BackingInfo backing = new VirtualDiskFlatVer2BackingInfo();
                backing.fileName = file.Value;
                if (changeIds != null)
                    backing.changeId = changeIds[file.Key];
                disk.backing = backing;
                devices.Add(disk);
            }
            VirtualHardware hardware = new VirtualHardware();
            hardware.device = devices.ToArray();
            return hardware;
        }

        // the disks of a VM by device key (2000 + 16 * controller + unit), with their datastore paths
        private SortedDictionary<int, string> Disks(Vm vm)
        {
            SortedDictionary<int, string> disks = new SortedDictionary<int, string>();
            foreach (KeyValuePair<string, string> line in vm.config)
            {
                Match m = Regex.Match(line.Key, @"^scsi(\d+):(\d+)\.fileName$");
                if (m.Success)
                    disks[2000 + 16 * int.Parse(m.Groups[1].Value) + int.Parse(m.Groups[2].Value)] =
                        "[" + vm.ds + "] " + VmFolder(vm) + line.Value;
            }
            return disks;
        }

        private VirtualMachineFileLayoutEx Layout(Vm vm)
        {
            List<VirtualMachineFileLayoutExFileInfo> files = new List<VirtualMachineFileLayoutExFileInfo>();
            VirtualMachineFileLayoutExFileInfo config = new VirtualMachineFileLayoutExFileInfo();
            config.name = "[" + vm.ds + "] " + vm.path;
            config.type = "config";
            files.Add(config);
            List<VirtualMachineFileLayoutExDiskLayout> disks = new List<VirtualMachineFileLayoutExDiskLayout>();
            foreach (KeyValuePair<int, string> disk in Disks(vm))
            {
                if (!File.Exists(LocalPath(disk.Value)))
                    continue;
                VirtualMachineFileLayoutExFileInfo file = new VirtualMachineFileLayoutExFileInfo();
                file.key = files.Count;
                file.name = disk.Value;
                // Each disk is a single raw file listed as its one extent. On ESXi a flat .vmdk
                // disk is a descriptor file plus a flat extent, listed as diskDescriptor and
                // diskExtent.
                file.type = "diskExtent";
                files.Add(file);
                VirtualMachineFileLayoutExDiskLayout layout = new VirtualMachineFileLayoutExDiskLayout();
                layout.key = disk.Key;
                layout.chain = new VirtualMachineFileLayoutExDiskUnit[] { new VirtualMachineFileLayoutExDiskUnit() };
                layout.chain[0].fileKey = new int[] { file.key };
                disks.Add(layout);
            }
            VirtualMachineFileLayoutEx layoutEx = new VirtualMachineFileLayoutEx();
            layoutEx.file = files.ToArray();
            layoutEx.disk = disks.ToArray();
            // the stand-in's snapshots keep no delta files: a snapshot's disks are the VM's disks
            layoutEx.snapshot = vm.snapshots.ConvertAll(delegate(Snapshot s)
            {
                VirtualMachineFileLayoutExSnapshotLayout layout = new VirtualMachineFileLayoutExSnapshotLayout();
                layout.key = s.mor;
                layout.disk = layoutEx.disk;
                return layout;
            }).ToArray();
            return layoutEx;
        }

        #endregion

        #region Virtual machines

        private Vm FindVm(ManagedObjectReference mor)
        {
            lock (this)
            {
                Vm vm = vms.Find(delegate(Vm v) { return v.mor.Value == mor.Value; });
                if (vm == null)
                    throw Fault("The object 'vim.VirtualMachine:" + mor.Value + "' has already been deleted or has not been completely created");
                return vm;
            }
        }

        private static string Config(Vm vm, string key)
        {
            string value;
            return vm.config.TryGetValue(key, out value) ? value : null;
        }

        private static bool Tracking(Vm vm)
        {
            return (Config(vm, "ctkEnabled") ?? "").ToUpper() == "TRUE";
        }

        private string VmFolder(Vm vm)
        {
            return vm.path.Contains("/") ? vm.path.Remove(vm.path.LastIndexOf('/') + 1) : "";
        }

        private void Load(Vm vm)
        {
            vm.config = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(LocalPath("[" + vm.ds + "] " + vm.path)))
            {
                Match m = Regex.Match(line, "^\\s*([^=\\s]+)\\s*=\\s*\"(.*)\"\\s*$");
                if (m.Success)
                    vm.config[m.Groups[1].Value] = m.Groups[2].Value;
            }
        }

        // rewrites the .vmx line of that key (or adds one) and reads the file again
        private void SetConfig(Vm vm, string key, string value)
        {
            string file = LocalPath("[" + vm.ds + "] " + vm.path);
            List<string> lines = new List<string>(File.ReadAllLines(file));
            lines.RemoveAll(delegate(string line) { return Regex.IsMatch(line, "^\\s*" + Regex.Escape(key) + "\\s*="); });
            lines.Add(key + " = \"" + value + "\"");
            File.WriteAllLines(file, lines.ToArray());
            Load(vm);
        }

        public ManagedObjectReference RegisterVM(string path, string name)
        {
            string file = LocalPath(path);
            if (!File.Exists(file))
                throw Fault("File " + path + " was not found");
            Vm vm = new Vm();
            vm.ds = path.Substring(1, path.IndexOf(']') - 1);
            vm.path = path.Substring(path.IndexOf(']') + 1).Trim();
            if (vms.Exists(delegate(Vm v) { return v.ds == vm.ds && v.path == vm.path; }))
                throw Fault("The specified key, name, or identifier '" + path + "' already exists.");
            vm.mor = Ref("VirtualMachine", (++next).ToString());
            Load(vm);
            if (name != null)
                SetConfig(vm, "displayName", name);
            vms.Add(vm);
            return vm.mor;
        }

        public void UnregisterVM(ManagedObjectReference mor)
        {
            lock (this)
                vms.Remove(FindVm(mor));
        }

        // layoutEx and the datastores' usage are read when asked for: nothing to refresh
        public void RefreshStorageInfo(ManagedObjectReference mor)
        {
            FindVm(mor);
        }

        public void Reload(ManagedObjectReference mor)
        {
            lock (this)
                Load(FindVm(mor));
        }

        public object SetPower(ManagedObjectReference mor, VirtualMachinePowerState state)
        {
            Vm vm = FindVm(mor);
            if (vm.power == state || (state == VirtualMachinePowerState.suspended && vm.power != VirtualMachinePowerState.poweredOn))
                throw Fault("The attempted operation cannot be performed in the current state (" + vm.power + ").");
            vm.power = state;
            return null;
        }

        public object DestroyVM(ManagedObjectReference mor)
        {
            Vm vm = FindVm(mor);
            vms.Remove(vm);
            Directory.Delete(LocalPath("[" + vm.ds + "] " + VmFolder(vm)), true);
            return null;
        }

        // the copy lands on the datastore asked for, else beside the VM
        public object CloneVM(ManagedObjectReference mor, string name, ManagedObjectReference datastore)
        {
            Vm vm = FindVm(mor);
            string ds = datastore == null ? vm.ds : datastore.Value;
            string from = LocalPath("[" + vm.ds + "] " + VmFolder(vm)), to = LocalPath("[" + ds + "] " + name);
            if (Directory.Exists(to))
                throw Fault("Cannot complete the operation because the file or folder [" + ds + "] " + name + " already exists");
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            return RegisterVM("[" + ds + "] " + name + "/" + Path.GetFileName(vm.path), name);
        }

        public object ReconfigVM(ManagedObjectReference mor, VirtualMachineConfigSpec spec)
        {
            Vm vm = FindVm(mor);
            if (spec.changeTrackingEnabledSpecified)
                SetConfig(vm, "ctkEnabled", spec.changeTrackingEnabled ? "TRUE" : "FALSE");
            // Each change is handled as adding a disk, whatever its operation field says. ESXi
            // also removes and edits devices.
            foreach (VirtualDeviceConfigSpec change in spec.deviceChange ?? new VirtualDeviceConfigSpec[0])
            {
                VirtualDisk disk = change.device as VirtualDisk;
                string scsi = "scsi" + (disk.controllerKey - 1000);
                if ((Config(vm, scsi + ".present") ?? "").ToUpper() != "TRUE")
                    throw Fault("Invalid configuration for device '0'.");
                string fileName = ((VirtualDeviceFileBackingInfo)disk.backing).fileName;
                if (string.IsNullOrEmpty(fileName))
                {
                    int n = 1;
                    while (File.Exists(LocalPath("[" + vm.ds + "] " + VmFolder(vm) + Path.GetFileNameWithoutExtension(vm.path) + "_" + n + ".vmdk")))
                        ++n;
                    fileName = Path.GetFileNameWithoutExtension(vm.path) + "_" + n + ".vmdk";
                }
                if (change.fileOperationSpecified && change.fileOperation == VirtualDeviceConfigSpecFileOperation.create)
                    using (FileStream stream = File.Create(LocalPath("[" + vm.ds + "] " + VmFolder(vm) + fileName)))
                        stream.SetLength(disk.capacityInKB * 1024);
                SetConfig(vm, scsi + ":" + disk.unitNumber + ".present", "TRUE");
                SetConfig(vm, scsi + ":" + disk.unitNumber + ".fileName", fileName);
            }
            return null;
        }

        #endregion

        #region Snapshots and Changed Block Tracking

        private static string[] Fingerprints(string file)
        {
            byte[] data = File.ReadAllBytes(file);
            string[] blocks = new string[(data.Length + Block - 1) / Block];
            using (MD5 md5 = MD5.Create())
                for (int i = 0; i < blocks.Length; ++i)
                    blocks[i] = Convert.ToBase64String(md5.ComputeHash(data, i * Block, Math.Min(Block, data.Length - i * Block)));
            return blocks;
        }

        // with change tracking on, each snapshot gives each disk a new changeId and keeps its blocks' fingerprints
        public object CreateSnapshot(ManagedObjectReference mor)
        {
            Vm vm = FindVm(mor);
            Dictionary<int, string> changeIds = new Dictionary<int, string>();
            foreach (KeyValuePair<int, string> disk in Disks(vm))
            {
                changeIds[disk.Key] = null;
                if (!Tracking(vm))
                    continue;
                changeIds[disk.Key] = Guid.NewGuid().ToString();
                vm.blocks[changeIds[disk.Key]] = Fingerprints(LocalPath(disk.Value));
            }
            Snapshot snapshot = new Snapshot();
            // This snapshot takes no name, memory or quiesce options and keeps no copy of the
            // disks, so later reads through it see the disks' current data. On ESXi a snapshot
            // freezes the disks and sends further writes to delta files.
            snapshot.mor = Ref("VirtualMachineSnapshot", vm.mor.Value + "-snapshot-" + ++next);
            snapshot.hardware = Hardware(vm, changeIds);
            vm.snapshots.Add(snapshot);
            return snapshot.mor;
        }

        private Snapshot FindSnapshot(ManagedObjectReference mor)
        {
            foreach (Vm vm in vms)
                foreach (Snapshot snapshot in vm.snapshots)
                    if (snapshot.mor.Value == mor.Value)
                        return snapshot;
            throw Fault("The object 'vim.vm.Snapshot:" + mor.Value + "' has already been deleted or has not been completely created");
        }

        public object RemoveSnapshot(ManagedObjectReference mor)
        {
            Snapshot snapshot = FindSnapshot(mor);
            foreach (Vm vm in vms)
                vm.snapshots.Remove(snapshot);
            return null;
        }

        public DiskChangeInfo QueryChangedDiskAreas(ManagedObjectReference mor, ManagedObjectReference snapshotMor,
                                                    int deviceKey, string changeId)
        {
            lock (this)
            {
                Vm vm = FindVm(mor);
                Snapshot snapshot = FindSnapshot(snapshotMor);
                VirtualDisk disk = Array.Find(snapshot.hardware.device, delegate(VirtualDevice d) { return d.key == deviceKey; }) as VirtualDisk;
                string[] before, now;
                // A changeId of "*" is refused here. ESXi answers "*" with all allocated areas of
                // the disk.
                if (disk == null || changeId == null || !vm.blocks.TryGetValue(changeId, out before) ||
                    ((VirtualDiskFlatVer2BackingInfo)disk.backing).changeId == null)
                    throw Fault("A specified parameter was not correct: changeId");
                now = vm.blocks[((VirtualDiskFlatVer2BackingInfo)disk.backing).changeId];
                List<DiskChangeExtent> areas = new List<DiskChangeExtent>();
                for (int i = 0; i < now.Length; ++i)
                {
                    if (i < before.Length && before[i] == now[i])
                        continue;
                    long length = Math.Min(Block, disk.capacityInKB * 1024 - (long)i * Block);
                    if (areas.Count > 0 && areas[areas.Count - 1].start + areas[areas.Count - 1].length == (long)i * Block)
                        areas[areas.Count - 1].length += length;
                    else
                    {
                        DiskChangeExtent area = new DiskChangeExtent();
                        area.start = (long)i * Block;
                        area.length = length;
                        areas.Add(area);
                    }
                }
                // The answer's startOffset and length stay unset, and all changes come back in one
                // answer. ESXi takes a startOffset, may answer one range at a time, and gives the
                // range it covered.
                DiskChangeInfo info = new DiskChangeInfo();
                info.changedArea = areas.ToArray();
                return info;
            }
        }

        #endregion

        #region Datastore files

        // "[DS] path" -> $ESXI_STANDIN_ROOT/H:P/DS/path
        private string LocalPath(string datastorePath)
        {
            Match m = Regex.Match(datastorePath, @"^\[(.*?)\] ?(.*)$");
            if (!m.Success || !datastores.ContainsKey(m.Groups[1].Value))
                throw Fault("Invalid datastore path '" + datastorePath + "'.");
            return Path.Combine(root, m.Groups[1].Value, m.Groups[2].Value);
        }

        public void MakeDirectory(string name)
        {
            string folder = LocalPath(name);
            if (Directory.Exists(folder))
                throw Fault("Cannot complete the operation because the file or folder " + name + " already exists");
            Directory.CreateDirectory(folder);
        }

        public object CreateVirtualDisk(string name, long capacityKb)
        {
            string file = LocalPath(name);
            if (File.Exists(file))
                throw Fault("Cannot complete the operation because the file or folder " + name + " already exists");
            using (FileStream stream = File.Create(file))
                stream.SetLength(capacityKb * 1024);
            return null;
        }

        public object SearchDatastore(string datastorePath)
        {
            string folder = LocalPath(datastorePath);
            if (!Directory.Exists(folder))
                throw Fault("File " + datastorePath + " was not found");
            HostDatastoreBrowserSearchResults results = new HostDatastoreBrowserSearchResults();
            results.file = Array.ConvertAll(Directory.GetFileSystemEntries(folder), delegate(string entry)
            {
                FileInfo info = new FileInfo();
                info.path = Path.GetFileName(entry);
                return info;
            });
            return results;
        }

        public void DeleteFile(string datastorePath)
        {
            string path = LocalPath(datastorePath);
            if (Directory.Exists(path))
                Directory.Delete(path, true);
            else if (File.Exists(path))
                File.Delete(path);
            else
                throw Fault("File " + datastorePath + " was not found");
        }

        // the datastore HTTP service: GET and PUT /folder/<path>?dcPath=<datacenter>&dsName=<datastore>
        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(delegate() { Serve(client); }) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // the listener was stopped
            }
        }

        private static string ReadLine(Stream stream)
        {
            StringBuilder line = new StringBuilder();
            int c;
            while ((c = stream.ReadByte()) >= 0 && c != '\n')
                if (c != '\r')
                    line.Append((char)c);
            return line.ToString();
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (SslStream stream = new SslStream(client.GetStream()))
            {
                try
                {
                    stream.AuthenticateAsServer(certificate);
                    string[] request = ReadLine(stream).Split(' ');
                    Dictionary<string, string> headers = new Dictionary<string, string>();
                    for (string line = ReadLine(stream); line != ""; line = ReadLine(stream))
                        headers[line.Remove(line.IndexOf(':')).ToLower()] = line.Substring(line.IndexOf(':') + 1).Trim();
                    if (headers.ContainsKey("expect"))
                        Respond(stream, "100 Continue", null);
                    Uri uri = new Uri("https://" + address + request[1]);
                    string dsName = HttpUtility.ParseQueryString(uri.Query)["dsName"];
                    string file = null;
                    // Requests are served here without any credentials. ESXi's /folder service
                    // requires a session cookie or basic authentication.
                    if (uri.AbsolutePath.StartsWith("/folder/") && HttpUtility.ParseQueryString(uri.Query)["dcPath"] == "ha-datacenter")
                        lock (this)
                            file = LocalPath("[" + dsName + "] " + HttpUtility.UrlDecode(uri.AbsolutePath.Substring(8)));
                    if (file != null && request[0] == "PUT")
                    {
                        byte[] body = new byte[long.Parse(headers["content-length"])];
                        for (int read = 0; read < body.Length; )
                            read += stream.Read(body, read, body.Length - read);
                        Directory.CreateDirectory(Path.GetDirectoryName(file));
                        File.WriteAllBytes(file, body);
                        Respond(stream, "201 Created", new byte[0]);
                    }
                    else if (file != null && request[0] == "GET" && File.Exists(file))
                        Respond(stream, "200 OK", File.ReadAllBytes(file));
                    else
                        Respond(stream, "404 Not Found", new byte[0]);
                }
                catch (Exception)
                {
                    // the client went away, or asked for no datastore of this host
                }
            }
        }

        private static void Respond(Stream stream, string status, byte[] body)
        {
            string head = "HTTP/1.1 " + status + "\r\n" +
                          (body == null ? "" : "Content-Length: " + body.Length + "\r\nConnection: close\r\n") + "\r\n";
            stream.Write(Encoding.ASCII.GetBytes(head), 0, head.Length);
            if (body != null)
                stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        #endregion
    }
}
