/*
 * Bit flags for kinds of task retry, combinable bitwise; zero is Unknown.
 */
using System;

namespace Jalderia.Common
{
    [Flags]
    public enum JalderiaTaskRetryType 
        {
        Unknown    = 0x00000000,
        OnStart    = 0x00000001,
        Delay      = 0x00000004
        }
}
