using System;

namespace Jalderia.Common
{
    /// <summary>
    /// Components of a computer, one bit each. Aliases name one component under its several roles.
    /// Bit 31 is reserved: the task manager never gives tasks to such components.
    /// </summary>
    [Flags]
    [Serializable]
    public enum JalderiaComponentFlag : uint
    {
        None             = 0x00000000,
        TaskManager      = 0x00000001,
        Directory        = 0x00000002,
        /// <summary>
        /// Aliases share their component's bit, so masks and GetComponent lookups by any alias find
        /// the same component.
        /// </summary>
        DirectoryManager = Directory,
        PolicyManager    = Directory,
        EventJournal     = 0x00000004,
        EventManager     = EventJournal,
        EventLogger      = EventJournal,
        Settings         = 0x00000008,
        Agent            = 0x00000010,
        All              = 0xFFFFFFFF
    }
}
