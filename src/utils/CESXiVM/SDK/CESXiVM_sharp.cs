/*
 * Wraps one vSphere virtual machine, named by its managed object reference, behind simple calls
 * that return a bool, string or null instead of throwing, and records each failure's message in
 * lastError for LastError to return. Most operations start a vSphere task through the shared
 * VimService and block in CESXiUtils.WaitForTaskCompletion until it ends, then copy
 * CESXiUtils.lastError when the task ends in error. Read-only queries go through QueryVmInfo,
 * which fetches a fixed set of properties in one call and fills defaults for any that are missing.
 * Config file transfer bypasses the SOAP API and uses HTTPS against the host's /folder datastore
 * URL with the stored server name and credentials, so SetMoref must have supplied those first.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Web.Services.Protocols;
using Vim25Api;
using System.Web;
using System.Text.RegularExpressions;

namespace Managed
{
    /// <summary>
    /// Pairs a name with a reference count; the one-argument constructor starts the count at 1 and
    /// the two-argument one takes any count as given.
    /// </summary>
    public struct SnapRef {
	    public string name;
	    public int    refs;
	
	    public SnapRef(string _name) {
		    name = _name;
		    refs = 1;
	    }
    	
	    public SnapRef(string _name, int _refcount) {
		    name = _name;
		    refs = _refcount;
	    }
    };

    /// <summary>
    /// Every VM operation below acts on moref, so a method called before SetMoref or a constructor
    /// with vmID gets no reference to act on and returns false or null.
    /// </summary>
    public class CESXiVM_sharp
    {
        private VimService service;
	    private ServiceContent sc; 
        /// <summary>
        /// These three are set only through SetMoref and are read only by the HTTP config
        /// transfers; server is the host name placed into the https URL.
        /// </summary>
        private string server;
        private string login;
        private string password;
	    /// <summary>
	    /// Created on first SetMoref and then reused, so later SetMoref calls only change its
	    /// Value; UploadConfigDataAndRegisterVM replaces it with the newly registered VM.
	    /// </summary>
	    private ManagedObjectReference moref;
	    /// <summary>
	    /// Written on each failure and never cleared by a successful call, so LastError can still
	    /// hold the message of an earlier failed call.
	    /// </summary>
	    private string lastError;

        public CESXiVM_sharp(VimService  _service,ServiceContent _sc)
        {
		    service = _service;
		    sc = _sc;
        }

	    /// <summary>
	    /// Passes null server and credentials to SetMoref, so GetConfigData and
	    /// UploadConfigDataAndRegisterVM need a later SetMoref call with them.
	    /// </summary>
	    public CESXiVM_sharp(VimService  _service,ServiceContent _sc,string vmID)
        {
		    service = _service;
		    sc = _sc;
            SetMoref(vmID,null,null,null);
	    }

        ~CESXiVM_sharp()
        {

	    }

	    /// <summary>
	    /// The type is fixed to VirtualMachine, so vmID must be a VM id such as the value returned
	    /// by id() or Register.
	    /// </summary>
	    public void SetMoref(string vmID,string _server,string _login,string _pass)
        {
            if (moref == null)
                            moref = new ManagedObjectReference();
            moref.type = "VirtualMachine";
            moref.Value = vmID;

            server = _server;
            login = _login;
            password = _pass;
	    }

	    /// <summary>
	    /// Registers the .vmx file at path into the same parent folder as the VM this object points
	    /// to, so moref must already be set; returns the new VM's id on success, or null when the
	    /// task does not succeed or any step throws.
	    /// </summary>
	    public string Register(string path, string name)
	    {
		    try
            {
			    object taskInfo = null;
			    System.Collections.Generic.Dictionary<string, object> properties = CESXiUtils.GetProperties(service, sc, moref, new string[] { "parent" });
			    ManagedObjectReference parent = properties["parent"] as ManagedObjectReference;
			    ManagedObjectReference task = service.RegisterVM_Task(parent, path, name, false, null, null);
			
				TaskInfoState state = CESXiUtils.WaitForTaskCompletion(service,sc,task,ref taskInfo);

			    // The task result that WaitForTaskCompletion writes into taskInfo is read as the
			    // reference of the newly registered VM.
			    ManagedObjectReference vmMoRef = taskInfo as ManagedObjectReference;
				if(state == TaskInfoState.error)
					lastError = CESXiUtils.lastError;

				return state == TaskInfoState.success ? vmMoRef.Value : null;
		    }
			catch (Exception ex)
			{
				lastError = ex.Message;
				return null;
			}
	    }

	    /// <summary>
	    /// With bDeleteFiles false the VM is only removed from inventory and its files stay; with
	    /// true, DestroyVM deletes it along with its files and its error message format applies.
	    /// </summary>
	    public bool Unregister(bool bDeleteFiles)
	    {
		    try 
		    {	if (moref != null) 
			    {
				    if(!bDeleteFiles) 
				    {
					    service.UnregisterVM(moref);
					    return true;
				    } else 
					    return DestroyVM();
			    } 
			    else 
				    return false;
		    } 
		    catch (Exception ex) 
		    {
			    lastError = ex.Message;
		    }
		    return false;
	    }
	
	    /// <summary>
	    /// Blocks until the power-on task ends and returns true only for a success state; a queued
	    /// or running state returned by the wait also yields false.
	    /// </summary>
	    public bool Start()
	    {
		    try 
		    {
			    if(moref != null) 
			    {
				    ManagedObjectReference task = service.PowerOnVM_Task(moref, null);
				    object taskInfo = null;
				    TaskInfoState state = CESXiUtils.WaitForTaskCompletion(service, sc, task, ref taskInfo);

				    if(state == TaskInfoState.error)
					    lastError = CESXiUtils.lastError;
				
				    return state == TaskInfoState.success ? true : false; 
			    }
		    } 
		    catch(Exception ex) 
		    {
			    lastError = ex.Message;
		    }
		    return false;
	    }
	
	    /// <summary>
	    /// Same task-wait pattern as Start, using a hard power-off rather than a guest shutdown.
	    /// </summary>
	    public bool Stop()
	    {
		    try 
		    {	if(moref != null) 
			    {
				    ManagedObjectReference task = service.PowerOffVM_Task(moref);
				    object taskInfo = null;
				
				    TaskInfoState state = CESXiUtils.WaitForTaskCompletion(service, sc, task, ref taskInfo);
				    if(state == TaskInfoState.error)
					    lastError = CESXiUtils.lastError;
				
				    return state == TaskInfoState.success ? true : false; 
			    }
		    } 
		    catch(Exception ex) 
		    {
			    lastError = ex.Message;
		    }
		    return false;
	    }
	
	    /// <summary>
	    /// Suspends the VM and waits for the task; only a success state returns true.
	    /// </summary>
	    public bool Pause()
	    {
		    try {
			    if(moref != null) 
			    {
				    ManagedObjectReference task = service.SuspendVM_Task(moref);
				    object taskInfo = null;
				    TaskInfoState state = CESXiUtils.WaitForTaskCompletion(service, sc, task, ref taskInfo);
				    if(state == TaskInfoState.error)
					    lastError = CESXiUtils.lastError;
				
				    return state == TaskInfoState.success ? true : false; 
			    }
		    } 
		    catch(Exception ex) 
		    {
			    lastError = ex.Message;
		    }
		    return false;
	    }
	
	    /// <summary>
	    /// Reload is a direct call with no task, so true means only that the request did not throw.
	    /// </summary>
	    public bool Reload()
	    {
		    try 
		    {
			    if(moref != null) 
			    {
				    service.Reload(moref);
				    return true;
			    }
		    } catch(Exception ex) 
		    {
			    lastError = ex.Message;
		    }
		    return false;	
	    }

	    /// <summary>
	    /// Clones the VM under the given name into its current parent folder, placed on the
	    /// datastore whose name equals datastore, powered off and not marked as a template.
	    /// </summary>
	    public bool Clone(string datastore, string name)
	    {
		    try
		    {
			    if (moref != null)
			    {
				    System.Collections.Generic.Dictionary<string, object> properties = CESXiUtils.GetProperties(service, sc, moref, new string[] { "parent" });
				    ManagedObjectReference parent = properties["parent"] as ManagedObjectReference;
				    VirtualMachineRelocateSpec virtualMachineRelocateSpec = new VirtualMachineRelocateSpec();
				    virtualMachineRelocateSpec.datastore = null;
				    // Every datastore is scanned without stopping, so if two share the name the
				    // last one enumerated wins; with no match the spec's datastore stays null.
				    foreach(KeyValuePair<ManagedObjectReference, Dictionary<string,object>> item in CESXiUtils.EnumObjectsWithProperties(service,sc,"Datastore",new string[] {"name"}))
					    if(item.Value["name"] as string == datastore)
						    virtualMachineRelocateSpec.datastore = item.Key;
				    virtualMachineRelocateSpec.disk = null;
				    virtualMachineRelocateSpec.diskMoveType = null;
				    virtualMachineRelocateSpec.host = null;
				    virtualMachineRelocateSpec.host = null;
				    // The flat transform asks for flat disk files in the clone.
				    virtualMachineRelocateSpec.transform = VirtualMachineRelocateTransformation.flat;
				    VirtualMachineCloneSpec virtualMachineCloneSpec = new VirtualMachineCloneSpec();
				    virtualMachineCloneSpec.config = null;
				    virtualMachineCloneSpec.customization = null;
				    virtualMachineCloneSpec.location = virtualMachineRelocateSpec;
				    virtualMachineCloneSpec.powerOn = false;
				    virtualMachineCloneSpec.snapshot = null;
				    virtualMachineCloneSpec.template = false;
				    ManagedObjectReference task = service.CloneVM_Task(moref, parent, name, virtualMachineCloneSpec);
				    object taskInfo = null;
				    TaskInfoState state = CESXiUtils.WaitForTaskCompletion(service, sc, task, ref taskInfo);
				    if(state == TaskInfoState.error)
					    lastError = CESXiUtils.lastError;
				
				    return state == TaskInfoState.success ? true : false; 
			    }
		    }
		    catch(Exception ex) 
		    {
			    lastError = ex.Message;
		    }
		    return false;	
 	    }

	    /// <summary>
	    /// Returns CBT_Unknown when the properties could not be read, otherwise the on or off state
	    /// derived in QueryVmInfo.
	    /// </summary>
	    public CBTState CBT()
	    {
		    VmInfo? vminfo = QueryVmInfo();
		    if(vminfo != null)
			    return vminfo.Value.CBT;
		    return CBTState.CBT_Unknown;
	    }
	
	    /// <summary>
	    /// Turns changed block tracking on or off through a reconfigure task and returns true only
	    /// when that task succeeds.
	    /// </summary>
	    public bool SetCBT(bool bOn) 
	    {
		    try
		    {
			    if (moref != null)
			    {
				    VirtualMachineConfigSpec virtualMachineConfigSpec = new VirtualMachineConfigSpec();
				    virtualMachineConfigSpec.changeTrackingEnabled = bOn;
				    // The generated SOAP classes omit value-type fields unless their Specified
				    // flag is true, so without this line the change would not be sent.
				    virtualMachineConfigSpec.changeTrackingEnabledSpecified = true;
				    ManagedObjectReference task = service.ReconfigVM_Task(moref, virtualMachineConfigSpec);
				    object taskInfo = null;
				    TaskInfoState state = CESXiUtils.WaitForTaskCompletion(service, sc, task, ref taskInfo);
				    if(state == TaskInfoState.error)
					    lastError = CESXiUtils.lastError;
				
				    return state == TaskInfoState.success ? true : false; 
			    }
		    }
		    catch(Exception ex) 
		    {
			    lastError = ex.Message;
		    }
		    return false;
	    }

	    public string id()
	    {
		    if(moref != null)
			    return moref.Value;
		    return null;
	    }

        /// <summary>
        /// Searches all VMs by display name; with duplicates the last one enumerated wins, and with
        /// no match the result is an empty string rather than null.
        /// </summary>
        public string id(string name)
        {

            string id = "";
            foreach(KeyValuePair<ManagedObjectReference, Dictionary<string,object>> item in CESXiUtils.EnumObjectsWithProperties(service,sc,"VirtualMachine",new string[] {"name"}))
                if(item.Value.ContainsKey("name") && item.Value["name"] as string == name)
                    id = item.Key.Value;
            return id;
        }

	    public string name()
	    {
		    VmInfo? vminfo = QueryVmInfo();
		    if(vminfo != null)
			    return vminfo.Value.name;
		    return null;
	    }
	
	    public string ip()
	    {
		    VmInfo? vminfo = QueryVmInfo();
		    if(vminfo !=null)
			    return vminfo.Value.ip;
		    return null;
	    }
	
	    public string os()
	    {
		    VmInfo? vminfo = QueryVmInfo();
		    if(vminfo != null)
			    return vminfo.Value.os;
		    return null;
	    }

	    /// <summary>
	    /// Falls back to poweredOff both when the properties cannot be read and when no power state
	    /// came back, so a failed query looks like a powered-off VM.
	    /// </summary>
	    public VirtualMachinePowerState state()
	    {
		    VmInfo? vminfo = QueryVmInfo();
		    if(vminfo != null && vminfo.Value.state_power != null)
			    return vminfo.Value.state_power.Value;
		    return VirtualMachinePowerState.poweredOff;
	    }
	
	    /// <summary>
	    /// Returns false and leaves both ref arguments untouched when the info or the tools status
	    /// is unavailable; otherwise vm_running is true only when the guest state reads "running"
	    /// in any letter case.
	    /// </summary>
	    public bool RunningState(ref bool tools_installed, ref bool vm_running)
	    {
		    VmInfo? vminfo = QueryVmInfo();
		    if (vminfo == null)
			    return false;
			
		    if(vminfo.Value.tools_status == null)
			    return false;
		
		    tools_installed = vminfo.Value.tools_status != VirtualMachineToolsStatus.toolsNotInstalled ? true : false;
		    vm_running = vminfo.Value.state_guest.ToLower() == "running" ? true : false;
		    return true;
	    }

	    /// <summary>
	    /// Adds a new thin-provisioned persistent disk of disk_size_in_kb to the SCSI controller
	    /// numbered controller at unit slot_number, then reads the hardware again to return the
	    /// datastore path the server gave the disk; returns null and sets lastError on any failure.
	    /// </summary>
	    public string AddVirtualDisk(int controller, int slot_number, long disk_size_in_kb)
	    {
		    try
		    {
			    if(moref != null) 
			    {
				    string[] propertyNames = new string[]{"config.hardware"};
				    System.Collections.Generic.Dictionary<string,object> results = CESXiUtils.GetProperties(service,sc,moref,propertyNames);
					
				    if(results == null || results.Count == 0 || !results.ContainsKey("config.hardware"))
					    throw new Exception("No hardware info about VM found.");
					
				    VirtualHardware hardware = results["config.hardware"] as VirtualHardware;
					
				    VirtualController virtualController = null;
				    foreach(VirtualDevice device in hardware.device)
				    {
					    // Controllers are found by their label; for "SCSI controller 1" the text
					    // after the prefix is "1", which TryParse turns into 1 and compares with
					    // controller.
					    int idx = device.deviceInfo.label.IndexOf("SCSI controller");
					    if (-1 != idx)
					    {
						    int controller_slot_number = -1;
						    // A label whose suffix is not a number leaves controller_slot_number
						    // at 0 after TryParse, so it can still match controller 0.
						    int.TryParse(device.deviceInfo.label.Substring(idx + "SCSI controller ".Length),out controller_slot_number);
						    if(controller_slot_number == controller)
						    {
							    virtualController = device as VirtualController;
							    break;
						    }
					    }
				    }
				
				    if(virtualController == null)
					    throw new Exception("Couldn't find specified controller: " + controller.ToString());
				

				    VirtualDeviceConnectInfo connect = new VirtualDeviceConnectInfo();
				    connect.startConnected = true;
				    connect.allowGuestControl = false;
				    connect.connected = true;
				    VirtualDiskFlatVer2BackingInfo backing = new VirtualDiskFlatVer2BackingInfo();
				    // With an empty file name and the create file operation below, the server
				    // chooses where the disk file goes; the path is read back after the task
				    // finishes.
				    backing.fileName = "";
				    backing.diskMode = "persistent";
				    backing.split = false;
				    backing.thinProvisioned = true;
				    // Each Specified flag is needed for the matching value-type field to be
				    // serialized at all.
				    backing.thinProvisionedSpecified = true;
				    backing.eagerlyScrub = false;
				    backing.eagerlyScrubSpecified = true;
				    VirtualDisk disk = new VirtualDisk();
				    disk.capacityInKB = disk_size_in_kb;
				    // A negative key marks the device as new in the reconfigure spec, and the
				    // server assigns the real key.
				    disk.key = -100;
				    disk.controllerKey = virtualController.key;
				    disk.controllerKeySpecified = true;
				    disk.unitNumber = slot_number;
				    disk.unitNumberSpecified = true;
				    disk.connectable = connect;
				    disk.backing = backing;
				    VirtualDeviceConfigSpec spec = new VirtualDeviceConfigSpec();
				    spec.fileOperation = VirtualDeviceConfigSpecFileOperation.create;
				    spec.fileOperationSpecified = true;
				    spec.operation = VirtualDeviceConfigSpecOperation.add;
				    spec.operationSpecified = true;
				    spec.device = disk;
					
				    VirtualMachineConfigSpec config = new VirtualMachineConfigSpec();
				    config.deviceChange= new VirtualDeviceConfigSpec[] {spec};
				    ManagedObjectReference taskmor = service.ReconfigVM_Task(moref, config);
				    object taskInfo = null;
				    TaskInfoState taskstate = CESXiUtils.WaitForTaskCompletion(service, sc, taskmor, ref taskInfo);
				    // Any non-success outcome is turned into an exception so the shared catch
				    // below records it with the VM id.
				    if(taskstate != TaskInfoState.success)
					    throw new Exception(CESXiUtils.lastError);
				
				    // Search for virtual disk and get path 
				    results = CESXiUtils.GetProperties(service,sc,moref,propertyNames);
					
				    if(results == null || results.Count == 0 || !results.ContainsKey("config.hardware"))
					    throw new Exception("No hardware info about VM found while searching for path to attached disk.");
					
				    // The new disk is found by the same controller key and unit number it was
				    // created with, since its own key has been replaced by the server.
				    hardware = results["config.hardware"] as VirtualHardware;
				    foreach(VirtualDevice device in hardware.device)
				    {
					    // A device at that position without file backing raises an error instead
					    // of returning a path.
					    if(device.controllerKey == virtualController.key && device.unitNumber == slot_number)
					    {
						    VirtualDeviceFileBackingInfo file_info = device.backing as VirtualDeviceFileBackingInfo;
						    if(file_info == null)
							    throw new Exception("Failed to get disk backing info");
						
						    return file_info.fileName;
					    }
				    }
				    throw new Exception("Failed to get disk info");

			    } else {
				    lastError = "VM moref not set";
				    return null;
			    }
		    }
		    catch(Exception ex)
		    {
			    lastError = "MOREF = " + moref.Value + ". Error message: " + ex.Message;
		    }
		    return null;
	    }

	    /// <summary>
	    /// Returns the per-VM DRS override found in any cluster: "disabled", "fullyAutomated",
	    /// "manual" or "partiallyAutomated"; "default" when no cluster has an entry for this VM,
	    /// and an empty string when moref is missing or the lookup throws.
	    /// </summary>
	    public string drsConfig()
	    {
		    try
		    {
			    if(moref != null)
			    {
				    string[] propertyNames = new string[] {"configuration.drsVmConfig"};
				    System.Collections.Generic.Dictionary<ManagedObjectReference, System.Collections.Generic.Dictionary<string,object>> results = CESXiUtils.EnumObjectsWithProperties(service,sc,"ClusterComputeResource",propertyNames);
				    foreach(KeyValuePair<ManagedObjectReference, System.Collections.Generic.Dictionary<string, object>> item in results)
				    {
					    // A cluster with no per-VM entries is treated as an empty list so the scan
					    // moves on to the next cluster.
					    ClusterDrsVmConfigInfo[] configs = item.Value.ContainsKey("configuration.drsVmConfig") ? item.Value["configuration.drsVmConfig"] as ClusterDrsVmConfigInfo[] : new ClusterDrsVmConfigInfo[0];
					    foreach(ClusterDrsVmConfigInfo info in configs)
					    {
						    if(info.key.Value == moref.Value)
						    {
							    if(!info.enabled)
								    return "disabled";
							
							    // An enabled entry whose behavior matches none of these cases
							    // falls through and the search continues over the remaining
							    // entries and clusters.
							    switch(info.behavior)
							    {
							    case DrsBehavior.fullyAutomated:
								    return "fullyAutomated";
							    case DrsBehavior.manual:
								    return "manual";
							    case DrsBehavior.partiallyAutomated:
								    return "partiallyAutomated";
							    }
						    }
					    }
				    }
				
				    return "default";
			
			    } else	{
				    lastError = "VM moref is empty";
			    }
		    }
		    catch (Exception ex)
		    {
			    lastError = ex.Message;
		    }

		    return "";
	    }
	
	    /// <summary>
	    /// Downloads the VM's .vmx file as raw bytes over HTTPS using the stored server and
	    /// credentials; returns null when the VM has no config path or when any step fails.
	    /// </summary>
	    public byte[] GetConfigData()
	    {
		    try
		    {
			    Dictionary<string,object> properties = CESXiUtils.GetProperties(this.service, this.sc, this.moref, new string[] { "config.files.vmPathName" });
			    string path = properties["config.files.vmPathName"] as string;
			    if (!string.IsNullOrEmpty(path))
			    {
				    string datacenter_name = GetDatacenterName();
				
				    string datastore_name = "";
				    string file_path = "";
                    // The datastore name is the first bracketed part of the path; for "[ds1]
                    // vm/vm.vmx" the match is "[ds1]", giving datastore "ds1" and file path
                    // "vm/vm.vmx" after skipping the bracket and the following space.
                    Regex regex = new Regex("\\[.*?\\]", RegexOptions.Compiled);
                    Match match = regex.Match(path);
                    if (match.Success)
                    {
                        datastore_name = match.Value.Substring(1, match.Value.Length - 2);
                        file_path = path.Substring(match.Value.Length + 1);
                    }

                    // Each part is URL-encoded separately so names with spaces or slashes survive
                    // in the path and query; when the regex fails, both the datastore and file
                    // parts stay empty.
                    string url = string.Format("https://{0}/folder/{1}?dcPath={2}&dsName={3}",
                                            server,
                                            HttpUtility.UrlEncode(file_path),
                                            HttpUtility.UrlEncode(datacenter_name),
                                            HttpUtility.UrlEncode(datastore_name));
				    WebClient client = new WebClient();
				    NetworkCredential net_creds = new NetworkCredential();
				    net_creds.UserName = login;
				    net_creds.Password = password;

				    client.Credentials = net_creds;

				    return client.DownloadData(url);
			    }

			    return null;
		    }
		    catch (Exception ex)
		    {
			    lastError = "MOREF = " + moref.Value + ". Error message: " + ex.Message;
		    }
		
		    return null;
	    }
	
	    /// <summary>
	    /// Uploads config_data as a new .vmx into a folder named machine_name on the datastore with
	    /// the most free space, registers it in the first datacenter's VM folder using the first
	    /// resource pool found, and on success points this object at the new VM.
	    /// </summary>
	    public bool UploadConfigDataAndRegisterVM(string machine_name, byte[] config_data)
	    {
		    try
		    {
			    Dictionary<ManagedObjectReference,Dictionary<string,object>> datacenters = CESXiUtils.EnumObjectsWithProperties(service,sc,"Datacenter",new string[] {"name", "vmFolder"});
			    Dictionary<ManagedObjectReference,Dictionary<string,object>> datastores = CESXiUtils.EnumObjectsWithProperties(service,sc,"Datastore",new string[]{"name","summary"});
			    string datacenter = "";
			    ManagedObjectReference datacenterMoRef = null;
			    ManagedObjectReference datacenterVmFolderMoRef = null;

			    // Only the first datacenter enumerated is used; its VM folder becomes the
			    // registration target.
			    foreach(System.Collections.Generic.KeyValuePair<ManagedObjectReference, System.Collections.Generic.Dictionary<string, object>> pair in datacenters)
			    {
				    datacenterMoRef = pair.Key;
				    datacenter = pair.Value["name"] as string;
				    datacenterVmFolderMoRef = pair.Value["vmFolder"] as ManagedObjectReference;

				    break;
			    }
				
			    if(datacenter == "")
				    throw new Exception("Couldn't get datacenter from \"" + server + "\"");
							
			    string datastore = "";
			    long free_space = 0;
			    // Keeps the datastore with the largest free space using a strict comparison, so
			    // ties go to the one seen first and a datastore reporting 0 free bytes is never
			    // chosen.
			    foreach(System.Collections.Generic.KeyValuePair<ManagedObjectReference, System.Collections.Generic.Dictionary<string, object>> pair in datastores)
			    {
				    DatastoreSummary summary = pair.Value["summary"] as DatastoreSummary;
				    if(summary.freeSpace > free_space)
				    {
					    datastore = pair.Value["name"] as string;
					    free_space = summary.freeSpace;
				    }
			    }

			    if(datastore == "")
				    throw new Exception("Couldn't find any datastores in datacenter \"" + datacenter + "\" on server: \"" + server + "\"");
				
			    // For datastore "ds1" and machine "web" the folder is "[ds1] web".
			    string directory_name = string.Format("[{0}] {1}",datastore,machine_name);
			    try
			    {
				    // The last two arguments ask for parent directories to be created.
				    service.MakeDirectory(sc.fileManager, directory_name, datacenterMoRef, true,true);
			    } catch(Exception ex)
			    {
				    // A failure whose message contains both "already" and "exist" is taken to mean
				    // the folder is there and is ignored; any other failure is rethrown to the
				    // outer handler.
				    string lower = ex.Message.ToLower();
				    if(!lower.Contains("already") || !lower.Contains("exist"))
					    throw;
			    }
			    // The config ends up as "web/web.vmx" inside the datastore for a machine named
			    // "web".
			    string config_name = machine_name + "/" + machine_name + ".vmx";
			
			    string url = string.Format("https://{0}/folder/{1}?dcPath={2}&dsName={3}",
				    server,
				    HttpUtility.UrlEncode(config_name),
				    HttpUtility.UrlEncode(datacenter),
				    HttpUtility.UrlEncode(datastore));
			    
			    WebClient client = new WebClient();
			    client.Headers.Add("Content-Type","text/plain");
				
				NetworkCredential net_creds = new NetworkCredential();
				net_creds.UserName = login;
				net_creds.Password = password;

				client.Credentials = net_creds;
				// The PUT writes the file through the host's datastore file URL, authenticated
				// with the login and password passed to SetMoref.
				client.UploadData(url, "PUT", config_data);

			    Dictionary<ManagedObjectReference,Dictionary<string,object>> resourcePools = CESXiUtils.EnumObjectsWithProperties(service,sc,"ResourcePool",new string[]{ "name" });
			    ManagedObjectReference resourcePoolMoRef = null;
			    // The first resource pool enumerated is used as the placement pool for the
			    // registered VM.
			    foreach(System.Collections.Generic.KeyValuePair<ManagedObjectReference, System.Collections.Generic.Dictionary<string, object>> pair in resourcePools)
			    {
				    resourcePoolMoRef = pair.Key;
				    break;
			    }
			    if(resourcePoolMoRef == null)
				    throw new Exception("Couldn't find any resource pools");
			
			    string config_path = string.Format("[{0}] {1}", datastore, config_name);
			
			    ManagedObjectReference task = service.RegisterVM_Task(datacenterVmFolderMoRef, config_path, machine_name, false, resourcePoolMoRef, null);
			
			    object taskInfo = null;
			    TaskInfoState state = CESXiUtils.WaitForTaskCompletion(service,sc,task,ref taskInfo);
			    if(state != TaskInfoState.success)
				    throw new Exception(CESXiUtils.lastError);
			
			    // From here on every other method acts on the registered VM instead of the one set
			    // before.
			    this.moref = taskInfo as ManagedObjectReference;
			
			    return true;
		
		    } catch(Exception ex)
		    {
			    lastError = "MOREF = " + (this.moref != null ? this.moref.Value : "") + ". Error message: " + ex.Message;
		    }
		    return false;
	    }

	    /// <summary>
	    /// Deletes the VM and its files and waits for the task; a non-success result becomes an
	    /// exception so the message is recorded with the VM id.
	    /// </summary>
	    public bool DestroyVM()
	    {
		    try
		    {
			    if (moref != null)
			    {
				    ManagedObjectReference task = service.Destroy_Task(moref);
				    object taskInfo = null;
				    TaskInfoState state = CESXiUtils.WaitForTaskCompletion(service, sc, task, ref taskInfo);
				    if (state != TaskInfoState.success)
					    throw new Exception(CESXiUtils.lastError);

				    return true;
			    }
		    }
		    catch (Exception ex)
		    {
			    lastError = "MOREF = " + moref.Value + ". Error message: " + ex.Message;
		    }
		    return false;
	    }
        
	    /// <summary>
	    /// Climbs two parent links from the VM's first datastore and returns the name of the object
	    /// reached, which GetConfigData uses as the datacenter path.
	    /// </summary>
	    public string GetDatacenterName()
	    {
		    Dictionary<string,object> properties = CESXiUtils.GetProperties(service, sc, moref, new string[] { "datastore" });
		    // Only the first datastore listed for the VM is used, even when its disks span
		    // several.
		    ManagedObjectReference parent = (properties["datastore"] as ManagedObjectReference[])[0];
		    for (int i = 0; i < 2; i++)
		    {
			    properties = CESXiUtils.GetProperties(service, sc, parent, new string[] { "parent" });
			    parent = properties["parent"] as ManagedObjectReference;
		    }
		    properties = CESXiUtils.GetProperties(service, sc, parent, new string[] { "name" });
		    return properties["name"] as string;
	    }
	
	    /// <summary>
	    /// Fetches all listed properties in one call and returns null when moref is missing,
	    /// nothing comes back or the call throws; the last case also records lastError.
	    /// </summary>
	    private VmInfo? QueryVmInfo()
	    {
		    try
		    {
			    if(moref != null)
			    {
				    VmInfo vmInfo = new VmInfo();
				
				    string[] propertyNames = new string[] { 
					    "config.name",
					    "config.instanceUuid",
					    "config.changeTrackingEnabled",
					    "config.files.vmPathName",
					    "config.hardware.memoryMB",
					    "config.ftInfo",
					    "guest.ipAddress",
					    "guest.guestFullName",
					    "guest.guestState",
					    "guest.toolsStatus",
					    "runtime.powerState",
					    "runtime.faultToleranceState",
					    "summary.quickStats.overallCpuUsage"
				    };
				
				    Dictionary<string,object> output = CESXiUtils.GetProperties(service,sc,moref,propertyNames);
				
				    // Each field has a fallback when its property is absent: empty strings for
				    // text, -1 for memory and CPU, poweredOff, toolsNotInstalled and notConfigured
				    // for the enums.
				    if (output != null && output.Count > 0)
				    {
					    vmInfo.name = output.ContainsKey("config.name") ? output["config.name"] as string : "";
					    vmInfo.os = output.ContainsKey("guest.guestFullName") ? output["guest.guestFullName"] as string : "";
					    vmInfo.ip = output.ContainsKey("guest.ipAddress") ? output["guest.ipAddress"] as string : "";
					    vmInfo.state_guest = output.ContainsKey("guest.guestState") ? output["guest.guestState"] as string : "";
					    vmInfo.config = output.ContainsKey("config.files.vmPathName") ? output["config.files.vmPathName"] as string : "";
					    vmInfo.memory = output.ContainsKey("config.hardware.memoryMB") ? output["config.hardware.memoryMB"] as int? : -1;
					    vmInfo.cpu = output.ContainsKey("summary.quickStats.overallCpuUsage") ? output["summary.quickStats.overallCpuUsage"] as int? : -1;
					    // A missing change-tracking property gives CBT_Unknown, so callers can
					    // tell an unread state from an explicit off.
					    vmInfo.CBT = output.ContainsKey("config.changeTrackingEnabled") ? (output["config.changeTrackingEnabled"] as bool?).Value ? CBTState.CBT_On : CBTState.CBT_Off : CBTState.CBT_Unknown;
					    vmInfo.state_power = output.ContainsKey("runtime.powerState") ? output["runtime.powerState"] as VirtualMachinePowerState? : VirtualMachinePowerState.poweredOff;
					    vmInfo.tools_status = output.ContainsKey("guest.toolsStatus") ? output["guest.toolsStatus"] as VirtualMachineToolsStatus? : VirtualMachineToolsStatus.toolsNotInstalled;
					    vmInfo.faultTolerance = output.ContainsKey("runtime.faultToleranceState") ? output["runtime.faultToleranceState"] as VirtualMachineFaultToleranceState? : VirtualMachineFaultToleranceState.notConfigured;

					    FaultToleranceConfigInfo ftInfo = output.ContainsKey("config.ftInfo") ? output["config.ftInfo"] as FaultToleranceConfigInfo : null;
					    // Fault tolerance fields start as "not configured" (-1 role, no primary,
					    // empty secondaries) and are filled only from a primary or secondary
					    // config.
					    vmInfo.ft_role = -1;
					    vmInfo.ft_primaryVM = null;
					    vmInfo.ft_secondaries = new ManagedObjectReference[] {};
					    if(ftInfo != null)
					    {
						    vmInfo.ft_role = ftInfo.role;
						    if(ftInfo is FaultTolerancePrimaryConfigInfo)
						    {
							    FaultTolerancePrimaryConfigInfo primary = ftInfo as FaultTolerancePrimaryConfigInfo;
							    vmInfo.ft_secondaries = primary.secondaries;
						    } else if (ftInfo is FaultToleranceSecondaryConfigInfo)
						    {
							    FaultToleranceSecondaryConfigInfo secondary = ftInfo as FaultToleranceSecondaryConfigInfo;
							    vmInfo.ft_primaryVM = secondary.primaryVM;
						    }
					    }

					    return vmInfo;
				    }

				    return null;
			    }
		    }
		    catch (Exception ex)
		    {
			    lastError = ex.Message;
		    }
		
		    return null;
	    }
    	
	    /// <summary>
	    /// Returns the message from the most recent failure across all methods, which a later
	    /// success does not clear.
	    /// </summary>
	    public string LastError()
	    {
		    return lastError;
	    }
    }
}
