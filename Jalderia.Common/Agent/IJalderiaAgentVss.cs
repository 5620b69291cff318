using System.Collections.Generic;

namespace Jalderia.Agent.Common
{
    public interface IJalderiaAgentVssEngine : IJalderiaAgentEngine
    {
        /// <summary>
        /// Returns the list of supported by engine the volumes names.
        /// </summary>
        /// <returns>List of unique volumes names.</returns>
        List<string>                    GetSupportedVolumes();

        // Next four function retrun addtitional imformation which should be
        // added to resulted backup components document.
        void AddBaseBackupBCDoc( ref string baseBCDoc );
        /// <summary>
        /// Passed by ref, so an implementation may append to the caller's list or replace it
        /// outright.
        /// </summary>
        void AddIncludedVolumes  ( ref List<string>             appIncludedVolumes   );
        void AddIncludedWriters  ( ref List<JalderiaIncludedWriter>  appIncludedWriters   );
        void AddExcludedWriters  ( ref List<JalderiaExcludedWriter>  appExcludedWriters   );

        /// <summary>
        /// Unlike its neighbours this takes a plain bool by value and cannot hand anything back.
        /// </summary>
        void AddIsSucceeded      ( bool                         isSucceeded          );
        void AddFailedWriters    ( ref List<JalderiaFailedWriter>    appFailedWriters     );

        /**
        * \brief Get list of snaphotted volumes.
        *
        * Function calls GetSnapshotProperties and IsVolumeSnapshotted.
        *
        * \return list with JalderiaSnapshotVolume structures.
        */
        List<JalderiaSnapshotVolume> GetSnapshotVolumes();

        List<JalderiaWriterInfo> GetWritersMetadata();
        JalderiaBackupMetadata GetBackupMetadata();

        /// <summary>
        /// volumeGuid is an out parameter and is always assigned on normal return.
        /// </summary>
        void GetUniqueVolumeNameByPath(string path, out string volumeGuid);

        /// <summary>
        /// No file handle is returned, so each engine holds at most one open file: Open, then
        /// ReadFile repeatedly, then CloseFile.
        /// </summary>
        void OpenFileForReading(string fileName, out long fileSize);
        /// <summary>
        /// buf is passed by ref, so the engine may substitute a different array; bytesRead reports
        /// how much of it is filled.
        /// </summary>
        void ReadFile(ref byte[] buf, out int bytesRead);
        /// <summary>
        /// tmpPath is by ref and may come back changed alongside the list of matching files.
        /// </summary>
        void GetFilesByTemplate(ref string tmpPath, out List<string> fileList);
        void CloseFile();
        bool GetWeFailed();
    }
}
