using System;

namespace Dorneno.DornenoDoc
{
    /// <summary>
    /// Creates the pluggable objects of the program: the class that implements an interface.
    /// </summary>
    public static class DornenoObjectManager
    {
        /// <summary>
        /// A new object of the class that implements the interface, or null.
        /// </summary>
        public static object InstantiatePluggableObject(Type tInterface)
        {
            throw new NotImplementedException("issue #4");
        }
    }
}
