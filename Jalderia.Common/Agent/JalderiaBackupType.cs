/*
 * UNDEFINED is zero, so a default-initialized value reads as undefined.
 */
namespace Jalderia.Agent.Common
{
    public enum JalderiaBackupType
    {
        UNDEFINED = 0,
        FULL,
        INCREMENTAL,
        DIFFERENTIAL,
        LOG,
        COPY,
        OTHER,
    }
}
