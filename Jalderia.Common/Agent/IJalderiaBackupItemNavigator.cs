/*
 * An empty interface; any type can implement it without members.
 */
namespace Jalderia.Agent.Common
{
    public interface IJalderiaBackupItemNavigator
    {
    }
}
