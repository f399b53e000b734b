/*
 * Keeps the registered assemblies in the order they were first registered. Registering an assembly
 * that is already held changes nothing.
 */
using System.Collections.Generic;
using System.Reflection;

namespace Alretro.Reflection
{
    /// <summary>
    /// Holds the assemblies registered through RegisterAssembly, each once.
    /// </summary>
    public class StaticAssemblyCollector : IAssemblyCollector
    {
        private readonly List<Assembly> assemblies = new List<Assembly>();

        /// <summary>
        /// ToArray hands out a snapshot, so a later RegisterAssembly does not change a sequence a
        /// caller already holds.
        /// </summary>
        public IEnumerable<Assembly> Assemblies { get { return assemblies.ToArray(); } }

        public void RegisterAssembly(Assembly assembly)
        {
            if (!assemblies.Contains(assembly))
                assemblies.Add(assembly);
        }
    }
}
