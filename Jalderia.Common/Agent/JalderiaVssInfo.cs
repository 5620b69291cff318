using System;
using System.Collections.Generic;

namespace Jalderia.Agent.Common
{
    /// <summary>
    /// Time as two 32-bit halves; value = (high &lt;&lt; 32) | low, so high 1 and low 0 give
    /// 4294967296.
    /// </summary>
    public class FILETIME
    {
        public uint dwHighDateTime;
        public uint dwLowDateTime;
    }

    /// <summary>
    /// Identifies the depended-on component by writer id, logical path and name.
    /// </summary>
    public class JalderiaDependencyInfo
    {
        public string   ComponentName;
        public string   LogicalPath;
        public Guid     WriterId;
    }

    public class JalderiaVssDifferencedFile
    {
        public string FileSpec;
        /// <summary>
        /// The readonly reference always points at the same object; only its fields change.
        /// </summary>
        public readonly FILETIME LastModifyTime = new FILETIME();
        public string LsnString;
        public string Path;
        public bool Recursive;
    }

    /// <summary>
    /// All partial-file details, the range included, are kept as strings.
    /// </summary>
    public class JalderiaVssPartialFile
    {
        public string FileName;
        public string Metadata;
        public string Path;
        public string Range;
    }

    /// <summary>
    /// Fields are unset after construction; the expanded and affected-volume fields are derived
    /// from Path.
    /// </summary>
    public class JalderiaFileDescInfo
    {
        public string Path;				// Specifies the path (relative or absolute) of a folder
        public string FileSpec;			// Specifies the name of the file(s) affected by the file descriptor
        public bool Recursive;			// Specifies whether the volume shadow copy service (VSS) should look for files in any number of subdirectories that are subordinate to the folder specified in the Path member
        public string AlternateLocation;// Specifies the alternate location on the volume to which the writer will restore each affected file
        public uint BackupTypeMask;		// A combination of bit flags indicating which types of backup or restore operation to include or exclude this specific file from
        public bool IsExcludedByBackupTypeMask; // Set to true if file has VSS_W_DEFAULT backup type mask.
        public string ExpandedPath;     // Set to @Path with appended environment attrubutes of the current process
        public string AffectedVolume;   // Path of affected volume ( something like Volume - {...} form )
        public string AffectedVolumeMountPoint; // Moint Point for affected volume ( all chars capitalized of AffectedVolumeMountPoint=X:\path1\path2 form;
        public string AffectedVolumePathName;   // Affected VolumeName for the file of the AffectedVolumePathName= X:\path1\path2 form
    }

    public class JalderiaComponentInfo
    {
        /// <summary>
        /// Held as a plain int rather than an enum.
        /// </summary>
        public int Type;				//    Specifies the VSS_COMPONENT_TYPE of this component
        public string LogicalPath;		//    Specifies the logical path for this component. This is necessary only to identify a component when it contains subcomponents.
        public string ComponentName;	//    Null-terminated wide character string that specifies the name of this component.
        public string Caption;			//    Null-terminated wide character string that specifies the caption for this component.
        public bool RestoreMetadata;	//  Specifies whether the servicing VSS requestor must call IVssBackupComponents::SetRestoreMetadata to change this value.
        public bool Selectable;			//  Specifies whether the component can be individually selected for backup in the user interface.
        public bool SelectableForRestore; //    Specifies whether the component can be individually selected for restore in the user interface.
        public uint ComponentFlags;		// Specifies a combination of VSS_COMPONENT_FLAGS, which may be OR'ed together.
        public bool IsExcluded;         // Has it been explicitly excluded by IVssBackupComponets.SetComponentSelected()?
        public bool IsExplicitlyIncluded;// Is in any way included in backup list (in effect either implicitly or explicitly).
        /// <summary>
        /// None of these lists are initialized here; they stay null until assigned.
        /// </summary>
        public List<JalderiaFileDescInfo> Files;
        public List<JalderiaFileDescInfo> DatabaseFiles;
        public List<JalderiaFileDescInfo> DatabaseLogFiles;
        public List<JalderiaDependencyInfo> Dependencies;
        public List<JalderiaVssPartialFile> PartialFiles;
        public List<JalderiaVssDifferencedFile> DifferencedFiles;
    }

    public class JalderiaWriterInfo
    {
        public Guid WriterId;		//     Specifies the ID that the writer uses to distinguish itself from other writers.
        public string WriterName;	//   Specifies the name that is unique to all writers on a host.
        public Guid InstanceId;  	//    Specifies an ID that is unique to all instances of a digital asset.
        public string InstanceName;	//   Specifies a name that is unique to all instances on a host of a digital asset.
        public int UsageType;		// Specifies the VSS_USAGE_TYPE of the writer.
        public int SourceType;		// Specifies the VSS_SOURCE_TYPE of the writer.
        public int RestoreMethod;	//    Specifies the VSS_RESTOREMETHOD_ENUM method for restoring the application.
        public int WriterRestore;   // Specifies the VSS_WRITERRESTORE_ENUM action that the writer does after restoring its data.
        /// <summary>
        /// Bits may be combined, so test individual flags rather than comparing the whole value.
        /// </summary>
        public uint BackupSchema;	// Specifies a bitmask combining any of the VSS_BACKUP_SCHEMA_<XXX> flags.
        public bool RebootRequired;	// Specifies whether a reboot is required after restoring the application.
        public string Service;		// Set to the name of the Windows service associated with this writer or the empty string if no service is associated with this writer.
        public bool IsExcluded;
        public bool IsDirectlyIncluded;
        public bool IsExcludedByBackupSchema;
        public bool BadStatus_b;
        public uint BadStatus_n;
        public string BadStatus_s;
        /// <summary>
        /// Explicitly null; consumers must check before enumerating.
        /// </summary>
        public List<JalderiaComponentInfo> Components = null;
        public List<JalderiaFileDescInfo> ExcludeFiles = null;
        public List<JalderiaFileDescInfo> Mappings = null;
    }

    public class JalderiaWriterMetadata
    {
        public string WriterMetadata;
        public string WriterName;
    }

    public class JalderiaBackupMetadata
    {
        public string BackupComponentsDocument;
        /// <summary>
        /// Null until filled, even when the components document itself is set.
        /// </summary>
        public List<JalderiaWriterMetadata> WritersMetadata = null;
    }
}
