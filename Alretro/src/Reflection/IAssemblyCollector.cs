using System.Collections.Generic;
using System.Reflection;

namespace Alretro.Reflection
{
    /// <summary>
    /// Supplies the assemblies whose types TypesManager indexes.
    /// </summary>
    public interface IAssemblyCollector
    {
        IEnumerable<Assembly> Assemblies { get; }

        void RegisterAssembly(Assembly assembly);
    }
}
