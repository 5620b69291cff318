/*
 * Declares the serializable disk, partition and version records an HDM wrapper hands out, and the
 * wrapper interface that produces them. Load, IsLoaded and Release bracket the wrapper's lifetime
 * around its enumeration and backup calls, though nothing in the interface enforces that order.
 * Partition enumeration is keyed by a uint disk number, the same type as HdmDiskInfo.number, so
 * disks are enumerated first to learn the numbers.
 */
using System;
using System.Collections.Generic;

using Jalderia.Common;

namespace Jalderia.Agent.Common
{
    [Serializable]
    public struct HdmDiskInfo
    {
        public uint number;
        public uint partitionsNumber;
        public string serialNumber;
        public string modelNumber;
        public ulong size;
        public uint sectorSize;
    }

    /// <summary>
    /// Sizes are ulong, so partitions larger than 4 GB fit without overflow.
    /// </summary>
    [Serializable]
    public struct HdmPartitionInfo
    {
        public ulong handle;
        public uint number;
        public string name;
        public string letter;
        public string label;
        public bool primary;
        public ulong size;
    }

    [Serializable]
    public struct HdmVersion
    {
        public ushort version;
        public ushort subVersion;
        public ushort release;
        public ushort build;
    }

    public interface IHdmEngineWrapper
    {
        // 
        // Working with wrapper itself
        // 

        void Load();
        bool IsLoaded { get; }
        void Release();

        void GetHdmVersion(out HdmVersion version);

        ICollection<HdmDiskInfo>   EnumerateDisks();
        /// <summary>
        /// Pass a number taken from an HdmDiskInfo returned by EnumerateDisks.
        /// </summary>
        ICollection<HdmPartitionInfo> EnumeratePartitions(uint diskNumber);
        ICollection<HdmVolumeInfo>    EnumerateVolumes();

        // Function for backup possible layouts like volume layout or disk layout.
        void DoBackupMbr(Guid computerId, Guid storageId, Guid streamId, bool forceUseTransport);

        /// <summary>
        /// Each list entry carries a rule plus the stream ids to write to, and backupType selects
        /// the kind of backup applied to all of them.
        /// </summary>
        void DoVolumeBackup(Guid computerId, JalderiaBackupType backupType, List<JalderiaBackupItemDestinationInfo> backupItems);
        void DoFileBackup(Guid computerId, JalderiaBackupType backupType, List<JalderiaBackupItemDestinationInfo> backupItems);
    }
}
