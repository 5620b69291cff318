/*
 * Exposes one shared object so callers can lock on the same instance.
 */
namespace Jalderia.Agent.Common
{
    public interface IJalderiaAgentSync
    {
        object SyncObject { get; }
    }
}
