/*
 * Describes physical disks and their volumes for the VIM engine. It pairs enumerated disk and
 * volume data with the server item, current index item and previous index item that each one is
 * stored under.
 */
using System.Collections.Generic;

using Jalderia.Common;

namespace Jalderia.Agent.Common
{
    /// <summary>
    /// A struct holding class references, so copies share the same volume list and server item
    /// objects.
    /// </summary>
    public struct JalderiaPhysicalDiskItemInfo
    {
        public uint number;
        public JalderiaBackupServerItemInfo item;
        public List<JalderiaPhysicalVolumeItemInfo> volumes;
        public JalderiaBackupServerItemInfo currIndexItem;
        public JalderiaBackupServerItemInfo prevIndexItem;
    }

    public struct JalderiaPhysicalVolumeInfo
	{
        // Volume number on the disk
        public uint number;

        // Volume name example D:\ or \\?\Volume{...}
        public string name;

        // Volume offset on the physical disk
        public ulong offset;
	}

    /// <summary>
    /// Copies share excludeFiles and the server items, as those are references.
    /// </summary>
    public struct JalderiaPhysicalVolumeItemInfo
    {
        public JalderiaPhysicalVolumeInfo volume;
        public List<string> excludeFiles;

        public JalderiaBackupServerItemInfo item;
        public JalderiaBackupServerItemInfo currIndexItem;
        public JalderiaBackupServerItemInfo prevIndexItem;
    }
}
