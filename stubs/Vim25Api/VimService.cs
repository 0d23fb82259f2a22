// Stand-in for VimService of VMware's vSphere Web Services SDK client (Vim25Service.dll): the methods the library
// calls, in the forms it calls them. Instead of SOAP over the network it hands each call to the in-process ESXi host
// stand-in (EsxiHost) found by the host:port of Url; with none there, a call fails as a refused connection would.
using System;
using System.Net;
using System.Web.Services;
using System.Web.Services.Protocols;

namespace Vim25Api
{
    [WebServiceBinding(Name = "VimBinding", Namespace = "urn:vim25")]
    public class VimService : SoapHttpClientProtocol
    {
        private EsxiHost Host
        {
            get
            {
                EsxiHost host = EsxiHost.Find(Url);
                if (host == null)
                    throw new WebException("Unable to connect to the remote server", WebExceptionStatus.ConnectFailure);
                return host;
            }
        }

        public ServiceContent RetrieveServiceContent(ManagedObjectReference _this) { return Host.RetrieveServiceContent(); }
        public UserSession Login(ManagedObjectReference _this, string userName, string password, string locale) { return Host.Login(userName, password); }
        public ObjectContent[] RetrieveProperties(ManagedObjectReference _this, PropertyFilterSpec[] specSet) { return Host.RetrieveProperties(specSet); }
        /// <summary>
        /// container and recursive are dropped here; the real client sends both to the server,
        /// which uses them to limit the view.
        /// </summary>
        public ManagedObjectReference CreateContainerView(ManagedObjectReference _this, ManagedObjectReference container, string[] type, bool recursive) { return Host.CreateContainerView(type); }
        public ManagedObjectReference RegisterVM_Task(ManagedObjectReference _this, string path, string name, bool asTemplate, ManagedObjectReference pool, ManagedObjectReference host) { return Host.Task(delegate { return Host.RegisterVM(path, name); }); }
        public void UnregisterVM(ManagedObjectReference _this) { Host.UnregisterVM(_this); }
        public ManagedObjectReference PowerOnVM_Task(ManagedObjectReference _this, ManagedObjectReference host) { return Host.Task(delegate { return Host.SetPower(_this, VirtualMachinePowerState.poweredOn); }); }
        public ManagedObjectReference PowerOffVM_Task(ManagedObjectReference _this) { return Host.Task(delegate { return Host.SetPower(_this, VirtualMachinePowerState.poweredOff); }); }
        public ManagedObjectReference SuspendVM_Task(ManagedObjectReference _this) { return Host.Task(delegate { return Host.SetPower(_this, VirtualMachinePowerState.suspended); }); }
        public void Reload(ManagedObjectReference _this) { Host.Reload(_this); }
        /// <summary>
        /// Only spec.location.datastore reaches the host here; the real client also sends folder
        /// and the rest of the clone spec to the server.
        /// </summary>
        public ManagedObjectReference CloneVM_Task(ManagedObjectReference _this, ManagedObjectReference folder, string name, VirtualMachineCloneSpec spec) { return Host.Task(delegate { return Host.CloneVM(_this, name, spec.location.datastore); }); }
        public ManagedObjectReference ReconfigVM_Task(ManagedObjectReference _this, VirtualMachineConfigSpec spec) { return Host.Task(delegate { return Host.ReconfigVM(_this, spec); }); }
        public ManagedObjectReference Destroy_Task(ManagedObjectReference _this) { return Host.Task(delegate { return Host.DestroyVM(_this); }); }
        public void MakeDirectory(ManagedObjectReference _this, string name, ManagedObjectReference datacenter, bool createParentDirectories, bool createParentDirectoriesSpecified) { Host.MakeDirectory(name); }
        /// <summary>
        /// The snapshot name, description, memory and quiesce arguments are dropped here; the real
        /// client sends them to the server.
        /// </summary>
        public ManagedObjectReference CreateSnapshot_Task(ManagedObjectReference _this, string name, string description, bool memory, bool quiesce) { return Host.Task(delegate { return Host.CreateSnapshot(_this); }); }
        public ManagedObjectReference RemoveSnapshot_Task(ManagedObjectReference _this, bool removeChildren, bool consolidate, bool consolidateSpecified) { return Host.Task(delegate { return Host.RemoveSnapshot(_this); }); }
        public ManagedObjectReference CreateVirtualDisk_Task(ManagedObjectReference _this, string name, ManagedObjectReference datacenter, FileBackedVirtualDiskSpec spec) { return Host.Task(delegate { return Host.CreateVirtualDisk(name, spec.capacityKb); }); }
        public void RefreshStorageInfo(ManagedObjectReference _this) { Host.RefreshStorageInfo(_this); }
        public DiskChangeInfo QueryChangedDiskAreas(ManagedObjectReference _this, ManagedObjectReference snapshot, int deviceKey, long startOffset, string changeId) { return Host.QueryChangedDiskAreas(_this, snapshot, deviceKey, changeId); }
        public ManagedObjectReference SearchDatastore_Task(ManagedObjectReference _this, string datastorePath, object searchSpec) { return Host.Task(delegate { return Host.SearchDatastore(datastorePath); }); }
        public void DeleteFile(ManagedObjectReference _this, string datastorePath) { Host.DeleteFile(datastorePath); }
    }
}
