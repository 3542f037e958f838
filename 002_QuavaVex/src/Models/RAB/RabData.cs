/*
 * Data contract for a report of system details: version and release, CPU, memory, screen, disk,
 * mail and address APIs, processes, services, a crash dump and related fields. Every member is
 * optional on read, and default values are left out when written, so an unset field does not
 * appear in the output. The list of file names is kept beside the contract but is not part of it.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuavaVex.Models.RAB
{
    [DataContract]
    public class RabData
    {
        /// <summary>
        /// Serializers built on DataContract create objects without running constructors, so a
        /// deserialized instance has Files set to null.
        /// </summary>
        public RabData()
        {
            Files = new List<string>();
        }

        /// <summary>
        /// With EmitDefaultValue false, a null string is left out of the output instead of being
        /// written as null.
        /// </summary>
        [DataMember(Name = "version", IsRequired = false, EmitDefaultValue = false)]
        public string Version { get; set; }

        [DataMember(Name = "release", IsRequired = false, EmitDefaultValue = false)]
        public string Release { get; set; }

        [DataMember(Name = "comments", IsRequired = false, EmitDefaultValue = false)]
        public string Comments { get; set; }

        [DataMember(Name = "cobrand", IsRequired = false, EmitDefaultValue = false)]
        public string Cobrand { get; set; }

        [DataMember(Name = "os", IsRequired = false, EmitDefaultValue = false)]
        public string Os { get; set; }

        /// <summary>
        /// Stored as text, so any non-null value is written, including "false" or an empty string.
        /// </summary>
        [DataMember(Name = "sixtyFourBit", IsRequired = false, EmitDefaultValue = false)]
        public string SixtyFourBit { get; set; }

        [DataMember(Name = "servicePack", IsRequired = false, EmitDefaultValue = false)]
        public string ServicePack { get; set; }

        [DataMember(Name = "cpuName", IsRequired = false, EmitDefaultValue = false)]
        public string CpuName { get; set; }

        [DataMember(Name = "cpuSpeed", IsRequired = false, EmitDefaultValue = false)]
        public string CpuSpeed { get; set; }

        /// <summary>
        /// An int's default is 0, so a CpuCores value of 0 is not written, and on read a missing
        /// value leaves 0.
        /// </summary>
        [DataMember(Name = "cpuCores", IsRequired = false, EmitDefaultValue = false)]
        public int CpuCores { get; set; }

        [DataMember(Name = "totalMem", IsRequired = false, EmitDefaultValue = false)]
        public string TotalMem { get; set; }

        [DataMember(Name = "availableMem", IsRequired = false, EmitDefaultValue = false)]
        public string AvailableMem { get; set; }

        [DataMember(Name = "availablePageFile", IsRequired = false, EmitDefaultValue = false)]
        public string AvailablePageFile { get; set; }

        /// <summary>
        /// A value of 0 is left out the same way as CpuCores.
        /// </summary>
        [DataMember(Name = "gcUsedMem", IsRequired = false, EmitDefaultValue = false)]
        public int GcUsedMem { get; set; }

        [DataMember(Name = "manufacturer", IsRequired = false, EmitDefaultValue = false)]
        public string Manufacturer { get; set; }

        [DataMember(Name = "model", IsRequired = false, EmitDefaultValue = false)]
        public string Model { get; set; }

        [DataMember(Name = "mailApi", IsRequired = false, EmitDefaultValue = false)]
        public string MailApi { get; set; }

        [DataMember(Name = "addressApi", IsRequired = false, EmitDefaultValue = false)]
        public string AddressApi { get; set; }

        [DataMember(Name = "screenResolution", IsRequired = false, EmitDefaultValue = false)]
        public string ScreenResolution { get; set; }

        [DataMember(Name = "screenDepth", IsRequired = false, EmitDefaultValue = false)]
        public string ScreenDepth { get; set; }

        [DataMember(Name = "diskFreeSp", IsRequired = false, EmitDefaultValue = false)]
        public string DiskFreeSp { get; set; }

        [DataMember(Name = "versionOfFlash", IsRequired = false, EmitDefaultValue = false)]
        public string VersionOfFlash { get; set; }

        [DataMember(Name = "antiVirus", IsRequired = false, EmitDefaultValue = false)]
        public string AntiVirus { get; set; }

        [DataMember(Name = "processes", IsRequired = false, EmitDefaultValue = false)]
        public string Processes { get; set; }

        [DataMember(Name = "services", IsRequired = false, EmitDefaultValue = false)]
        public string Services { get; set; }

        [DataMember(Name = "dumpTime", IsRequired = false, EmitDefaultValue = false)]
        public string DumpTime { get; set; }

        [DataMember(Name = "visitedLinksFileSize", IsRequired = false, EmitDefaultValue = false)]
        public string VisitedLinksFileSize { get; set; }

        [DataMember(Name = "s4uTasks", IsRequired = false, EmitDefaultValue = false)]
        public string S4uTasks { get; set; }

        [DataMember(Name = "crashDump", IsRequired = false, EmitDefaultValue = false)]
        public string CrashDump { get; set; }

        /// <summary>
        /// Has no DataMember attribute, so the serializer neither writes nor reads this list.
        /// </summary>
        public List<string> Files { get; private set; }
    }
}
