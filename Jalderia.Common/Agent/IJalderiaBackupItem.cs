/*
 * Models a navigable tree of backup items: each node links to its children and parent and carries
 * a name, display text, an untyped tag and an item count.
 */
using System.Collections.Generic;

namespace Jalderia.Agent.Common
{
    public interface IJalderiaBackupItem
    {
        IEnumerable<IJalderiaBackupItem>     Items { get; }

        IJalderiaBackupItem                  Parent { get; }

        string                          Name { get; }
        string                          Text { get; }

        object                          Tag { get; }

        int                             ItemCount { get; }
    }
}
