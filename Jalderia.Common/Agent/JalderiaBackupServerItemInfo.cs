/*
 * Identifies one stored item by its id, storage and stream; being a class, a reference to it may
 * be null.
 */
using System;

namespace Jalderia.Agent.Common
{
    public class JalderiaBackupServerItemInfo
    {
        public Guid id;
        public Guid storageId;
        public Guid streamId;
    }

}
