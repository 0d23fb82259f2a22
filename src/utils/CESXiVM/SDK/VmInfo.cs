/*
 * Plain value struct holding one VM's facts: names, OS, power, tools and fault-tolerance state.
 * Its nullable numbers and enums let a reader tell an unset value from zero or the first enum
 * member.
 */
using System;
using Vim25Api;

namespace Managed
{
    // VM information gathered by CESXiVM_sharp.QueryVmInfo
    public struct VmInfo
    {
        public string name;
        public string os;
        public string ip;
        public string state_guest;
        public string config;
        public int? memory;
        public int? cpu;
        public CBTState CBT;
        public VirtualMachinePowerState? state_power;
        public VirtualMachineToolsStatus? tools_status;
        public VirtualMachineFaultToleranceState? faultTolerance;
        /// <summary>
        /// Not nullable, so it reads 0 when never set.
        /// </summary>
        public int ft_role;
        public ManagedObjectReference ft_primaryVM;
        public ManagedObjectReference[] ft_secondaries;
    };
}
