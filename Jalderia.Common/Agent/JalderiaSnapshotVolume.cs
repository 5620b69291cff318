namespace Jalderia.Agent.Common
{
    /// <summary>
    /// One entry per volume in the snapshot set.
    /// </summary>
    public class JalderiaSnapshotVolume
    {
        // Item below is returned by IVssBackupComponets.IsVolumeSnapshotted().
        public bool                 ImplicitlyAdded;

        // Item below is returned by IVssBackupComponents.GetSnapshotProperties().
        public string               SnapshotDeviceObject;
        /// <summary>
        /// The volume's own name, stored next to its snapshot device object.
        /// </summary>
        public string               VolumeName;
    }
}
