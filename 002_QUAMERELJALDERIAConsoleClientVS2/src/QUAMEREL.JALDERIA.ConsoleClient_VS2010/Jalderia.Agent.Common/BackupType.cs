namespace Jalderia.Agent.Common
{
    public enum BackupType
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
