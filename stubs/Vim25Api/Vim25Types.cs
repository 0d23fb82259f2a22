// Stand-in for the data types of VMware's vSphere Web Services SDK client (Vim25Service.dll, namespace Vim25Api):
// only the types the library uses, each with only the members it reads or writes.
using System;

namespace Vim25Api
{
    public class ManagedObjectReference { public string type; public string Value; }

    public class ServiceContent
    {
        public ManagedObjectReference rootFolder, propertyCollector, viewManager, sessionManager, fileManager,
            virtualDiskManager;
    }

    public class UserSession { public string userName; }

    public class SelectionSpec { public string name; }
    public class TraversalSpec : SelectionSpec { public string type, path; public bool skip; }
    public class PropertySpec { public string type; public bool all; public string[] pathSet; }
    public class ObjectSpec { public ManagedObjectReference obj; public bool skip; public SelectionSpec[] selectSet; }
    public class PropertyFilterSpec { public PropertySpec[] propSet; public ObjectSpec[] objectSet; }
    public class DynamicProperty { public string name; public object val; }
    public class ObjectContent { public ManagedObjectReference obj; public DynamicProperty[] propSet; }

    public enum TaskInfoState { queued, running, success, error }
    public class LocalizedMethodFault { public string localizedMessage; }
    public class TaskInfo
    {
        public TaskInfoState state;
        public int progress;
        public object result;
        public LocalizedMethodFault error;
    }

    public enum VirtualMachinePowerState { poweredOff, poweredOn, suspended }
    /// <summary>
    /// Only toolsNotInstalled is defined in this stub, while the SDK's enum also has
    /// toolsNotRunning, toolsOld and toolsOk.
    /// </summary>
    public enum VirtualMachineToolsStatus { toolsNotInstalled }
    /// <summary>
    /// Only notConfigured exists here, while the SDK's enum also has disabled, enabled,
    /// needSecondary, starting and running.
    /// </summary>
    public enum VirtualMachineFaultToleranceState { notConfigured }
    public class FaultToleranceConfigInfo { public int role; }
    public class FaultTolerancePrimaryConfigInfo : FaultToleranceConfigInfo { public ManagedObjectReference[] secondaries; }
    public class FaultToleranceSecondaryConfigInfo : FaultToleranceConfigInfo { public ManagedObjectReference primaryVM; }

    /// <summary>
    /// The SDK's enum also has sparse, which this stub lacks.
    /// </summary>
    public enum VirtualMachineRelocateTransformation { flat }
    public class VirtualMachineRelocateSpec
    {
        public ManagedObjectReference datastore, host;
        public object disk;
        public string diskMoveType;
        public VirtualMachineRelocateTransformation transform;
    }
    public class VirtualMachineCloneSpec
    {
        public VirtualMachineConfigSpec config;
        public object customization;
        public VirtualMachineRelocateSpec location;
        public bool powerOn, template;
        public ManagedObjectReference snapshot;
    }

    public class VirtualMachineConfigSpec
    {
        public bool changeTrackingEnabled, changeTrackingEnabledSpecified;
        public VirtualDeviceConfigSpec[] deviceChange;
    }
    /// <summary>
    /// Only add and create are defined in these stubs, while the SDK's enums also have remove and
    /// edit, and destroy and replace.
    /// </summary>
    public enum VirtualDeviceConfigSpecOperation { add }
    public enum VirtualDeviceConfigSpecFileOperation { create }
    public class VirtualDeviceConfigSpec
    {
        public VirtualDeviceConfigSpecOperation operation;
        public bool operationSpecified, fileOperationSpecified;
        public VirtualDeviceConfigSpecFileOperation fileOperation;
        public VirtualDevice device;
    }

    public class VirtualHardware { public VirtualDevice[] device; }
    public class Description { public string label; }
    public class VirtualDeviceConnectInfo { public bool startConnected, allowGuestControl, connected; }
    public class VirtualDeviceBackingInfo { }
    public class VirtualDeviceFileBackingInfo : VirtualDeviceBackingInfo { public string fileName; }
    public class VirtualDiskFlatVer2BackingInfo : VirtualDeviceFileBackingInfo
    {
        public string diskMode, changeId;
        public bool split, thinProvisioned, thinProvisionedSpecified, eagerlyScrub, eagerlyScrubSpecified;
    }
    public class VirtualDevice
    {
        public int key, controllerKey, unitNumber;
        public bool controllerKeySpecified, unitNumberSpecified;
        public Description deviceInfo;
        public VirtualDeviceBackingInfo backing;
        public VirtualDeviceConnectInfo connectable;
    }
    public class VirtualController : VirtualDevice { }
    public class VirtualDisk : VirtualDevice { public long capacityInKB; }

    public enum DrsBehavior { manual, partiallyAutomated, fullyAutomated }
    public class ClusterDrsVmConfigInfo
    {
        public ManagedObjectReference key;
        public bool enabled;
        public DrsBehavior behavior;
    }

    public class DatastoreSummary { public long freeSpace; }
    public class VirtualMachineUsageOnDatastore { public ManagedObjectReference datastore; }

    public class VirtualMachineFileLayoutEx
    {
        public VirtualMachineFileLayoutExFileInfo[] file;
        public VirtualMachineFileLayoutExDiskLayout[] disk;
        public VirtualMachineFileLayoutExSnapshotLayout[] snapshot;
    }
    public class VirtualMachineFileLayoutExFileInfo { public int key; public string name, type; }
    public class VirtualMachineFileLayoutExDiskUnit { public int[] fileKey; }
    public class VirtualMachineFileLayoutExDiskLayout { public int key; public VirtualMachineFileLayoutExDiskUnit[] chain; }
    public class VirtualMachineFileLayoutExSnapshotLayout
    {
        public ManagedObjectReference key;
        public VirtualMachineFileLayoutExDiskLayout[] disk;
    }

    public class FileBackedVirtualDiskSpec { public string adapterType, diskType; public long capacityKb; }
    public class DiskChangeExtent { public long start, length; }
    public class DiskChangeInfo { public DiskChangeExtent[] changedArea; }
    public class FileInfo { public string path; }
    public class HostDatastoreBrowserSearchResults { public FileInfo[] file; }
}
