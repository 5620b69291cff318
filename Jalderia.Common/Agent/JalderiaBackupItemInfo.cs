/*
 * Describes what to back up and where it goes. A rule gives a path array, target storage, item
 * kind and feature flags, and a destination entry adds the stream ids that the backup calls
 * receive in lists.
 */
using System;

namespace Jalderia.Agent.Common
{
    [Serializable]
    public enum JalderiaBackupItemType
    {
        Unknown = 0,
        Disk,
        Volume,
        Directory,
        File
    }

    /// <summary>
    /// Each value is a distinct bit, so flags combine, e.g. SystemState | SystemVolume gives 0x30.
    /// </summary>
    [Flags]
    [Serializable]
    public enum JalderiaBackupItemFlag
    {
        Unknown                     = 0x0,
        FileSios                    = 0x1,
        BlockSios                   = 0x2,
        Replica                     = 0x4,
        LogShipping                 = 0x8,
        SystemState                 = 0x10,
        SystemVolume                = 0x20,
        ContinuosBlockTracking      = 0x40
    }

    [Serializable]
    public struct JalderiaBackupItemRuleInfo
    {
        public string[]         path;
        public Guid             storageId;
        public JalderiaBackupItemType type;
        public JalderiaBackupItemFlag flags;
    }

    [Serializable]
    public struct JalderiaBackupItemDestinationInfo
    {
        public JalderiaBackupItemRuleInfo ruleInfo;

        public Guid streamId;
        public Guid sourceIndexStreamId;
        public Guid destinationIndexStreamId;
    }

}
