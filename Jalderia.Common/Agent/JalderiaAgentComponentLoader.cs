/*
 * Builds an agent component from a "Class, Assembly" string by loading the assembly, resolving the
 * class and constructing it with the agent as the only argument.
 */
using System;
using System.Reflection;

namespace Jalderia.Agent.Common
{
    public class JalderiaAgentComponentFactory< T >
    {
        public static T LoadAgentComponent(IJalderiaAgent _agent, string _type)
        {
            int commaIndex = _type.IndexOf(',');
            // No comma (-1) or a leading comma (0) both fail, because a class name must come
            // before the comma.
            if (0 >= commaIndex)
            {
                throw new ApplicationException(String.Format("agent component type attribute is incorrect = {0}", _type));
            }

            String classTypeString = _type.Substring(0, commaIndex);

            // Everything after the first comma goes to Assembly.Load, e.g. "Ns.Cls, Asm" gives
            // class "Ns.Cls" and assembly "Asm".
            String assemblyString = _type.Substring(commaIndex + 1);
            assemblyString = assemblyString.TrimStart(' ');

            Assembly assembly = Assembly.Load(assemblyString);
            Type     type     = assembly.GetType(classTypeString, true);

            Object[] parameters = { _agent };
            // Needs a public constructor accepting the agent; the cast throws if the type does not
            // implement T.
            return (T)Activator.CreateInstance(type, parameters);
        }
    }
}
