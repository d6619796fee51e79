using System;
using System.Collections.Generic;

namespace Dorneno.DornenoDoc
{
    /// <summary>
    /// Creates the pluggable objects of the program: the class that implements an interface.
    /// </summary>
    public static class DornenoObjectManager
    {
        /// <summary>The class of the program that implements each pluggable interface.</summary>
        private static readonly Dictionary<Type, Type> s_PluggableClasses = new Dictionary<Type, Type>
        {
            { typeof(IDornenoPostponement), typeof(DornenoPostponement) }
        };

        /// <summary>
        /// A new object of the class that implements the interface, or null. The caller sets what
        /// the object works on (for a postponement: Application, WFLinkInstanceKey, MainItemKey).
        /// </summary>
        public static object InstantiatePluggableObject(Type tInterface)
        {
            Type tClass;
            if (tInterface == null || !s_PluggableClasses.TryGetValue(tInterface, out tClass))
            {
                return null;
            }
            return Activator.CreateInstance(tClass);
        }
    }
}
