/*
 * An empty serializable struct; its instances carry no data.
 */
using System;

namespace Jalderia.Agent.Common
{
    [Serializable]
    public struct JalderiaPhysicalDiskInfo
    {
    }
}
