/*
 * Exposes the HDM wrapper's disk and volume enumeration and its volume and file backups as an
 * agent engine, gaining the shared lifecycle and snapshot calls from IJalderiaAgentEngine.
 */
using System;
using System.Collections.Generic;

using Jalderia.Common;

namespace Jalderia.Agent.Common
{
    public interface IJalderiaAgentHdmEngine : IJalderiaAgentEngine
    {
        ICollection<HdmDiskInfo>        EnumerateDisks();
        ICollection<HdmVolumeInfo>      EnumerateVolumes();

        void    DoVolumeBackup(Guid computerId, JalderiaBackupType backupType, List<JalderiaBackupItemDestinationInfo> backupItems);
        void    DoFileBackup(Guid computerId, JalderiaBackupType backupType, List<JalderiaBackupItemDestinationInfo> backupItems);

    }
}
