using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Jalderia.Common
{
    /// <summary>
    /// Binds the types that the settings file and the values kept in it may hold: plain values, arrays of them,
    /// the dictionaries of the settings, and the types of this computer's components (task parameters among them).
    /// Any other type in the data is refused.
    /// </summary>
    internal sealed class JalderiaSettingsBinder : SerializationBinder
    {
        /// <summary>
        /// The runtime type of EqualityComparer&lt;string&gt;.Default is listed because a
        /// serialized Dictionary&lt;string, …&gt; records its comparer.
        /// </summary>
        private static readonly Type[] valueTypes =
        {
            typeof(object), typeof(string), typeof(decimal), typeof(DateTime), typeof(TimeSpan), typeof(Guid),
            EqualityComparer<string>.Default.GetType()
        };

        public override Type BindToType(string assemblyName, string typeName)
        {
            // An unknown type throws here, before the check.
            Type type = Type.GetType(typeName + ", " + assemblyName, true);
            if (!IsAllowed(type))
            {
                throw new SerializationException(string.Format("Type {0} cannot be read from the settings.", type));
            }

            return type;
        }

        private static bool IsAllowed(Type type)
        {
            if (type.IsArray)
            {
                // Arrays, jagged ones too, pass when their innermost element type does.
                return IsAllowed(type.GetElementType());
            }

            if (type.IsGenericType && (type.GetGenericTypeDefinition() == typeof(Dictionary<,>) || type.GetGenericTypeDefinition() == typeof(KeyValuePair<,>)))
            {
                // Key and value types must both pass, checked recursively.
                return type.GetGenericArguments().All(IsAllowed);
            }

            return type.IsPrimitive || type.IsEnum || valueTypes.Contains(type) || IsComponentType(type);
        }

        private static bool IsComponentType(Type type)
        {
            // While LocalComponentManager is null, only plain values, arrays and dictionaries
            // pass.
            IJalderiaComponentManager manager = JalderiaInfrastructure.LocalComponentManager;
            if (manager == null)
            {
                return false;
            }

            foreach (JalderiaComponentFlag flag in Enum.GetValues(typeof(JalderiaComponentFlag)))
            {
                IJalderiaComponent component = manager.GetComponent(flag);
                // Any type from the assembly of a loaded component passes, not only the component
                // classes.
                if (component != null && component.GetType().Assembly == type.Assembly)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
