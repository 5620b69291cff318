/*
 * Physical-disk engine: disks are enumerated, then volumes per disk number, then the chosen disk
 * items are backed up, optionally with virtualization support.
 */
using System.Collections.Generic;
using System;

using Jalderia.Common;

namespace Jalderia.Agent.Common
{
    public interface IJalderiaAgentVimEngine : IJalderiaAgentEngine
    {
        List<JalderiaPhysicalDiskInfo>       EnumPhysicalDisks();
        List<JalderiaPhysicalVolumeInfo>     EnumDiskVolumes(uint diskNumber);

        void                            Backup(Guid computerId, JalderiaBackupType backupType, List<JalderiaPhysicalDiskItemInfo> diskItems, bool virtualizationSupport);
    }
}
