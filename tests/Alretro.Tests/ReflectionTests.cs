/*
 * Checks how the type registry indexes Bind and Associate attributes and interface implementations
 * from the assemblies its collector supplies, first from an explicitly registered assembly and
 * then from a folder holding a freshly compiled plugin loaded into the application domain.
 * TypesManager and the domain binding are static, so each test saves the current collector and
 * puts it back in a finally block.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Alretro.Reflection;
using Microsoft.CSharp;
using Xunit;

namespace Alretro.Tests
{
    public interface IReflectedMarker { }

    public class BindTarget { }

    [Bind(typeof(BindTarget))]
    public class BoundClass : IReflectedMarker { }

    public class AssociationTarget { }

    [Associate(typeof(AssociationTarget), typeof(string))]
    public class AssociatedClass { }

    public class DerivedAssociatedClass : AssociatedClass { }

    public class ReflectionTests
    {
        [Fact]
        public void TypesManagerIndexesRegisteredAssemblies()
        {
            IAssemblyCollector previous = TypesManager.AssemblyCollector;
            try
            {
                TypesManager.Clear();
                // After Clear the index is empty, and lookups are expected to throw rather than
                // return nothing until Rebuild runs.
                Assert.ThrowsAny<Exception>(() => TypesManager.GetBoundTypes(typeof(BindTarget)));

                StaticAssemblyCollector collector = new StaticAssemblyCollector();
                collector.RegisterAssembly(typeof(ReflectionTests).Assembly);
                // Registering the same assembly twice keeps a single entry.
                collector.RegisterAssembly(typeof(ReflectionTests).Assembly);
                Assert.Single(collector.Assemblies);
                TypesManager.AssemblyCollector = collector;
                TypesManager.Rebuild();

                Assert.Equal(new[] { typeof(BoundClass) }, TypesManager.GetBoundTypes(typeof(BindTarget)));
                // Bind links both ways: the bound class is found from its target and the target
                // from the bound class.
                Assert.Equal(new[] { typeof(BindTarget) }, TypesManager.GetBoundTypes(typeof(BoundClass)));
                Assert.Empty(TypesManager.GetBoundTypes(typeof(AssociationTarget)));
                // The derived class carries no attribute of its own yet is expected among the
                // associated types; sorting by name keeps the comparison independent of lookup
                // order.
                Assert.Equal(new[] { typeof(AssociatedClass), typeof(DerivedAssociatedClass) },
                    TypesManager.GetAssociatedTypes(typeof(AssociationTarget), typeof(string)).OrderBy(t => t.Name).ToArray());
                Assert.Empty(TypesManager.GetAssociatedTypes(typeof(AssociationTarget), typeof(int)));
                Assert.Equal(new[] { typeof(BoundClass) }, TypesManager.GetTypesImplementingInterface(typeof(IReflectedMarker)));

                TypesManager.Clear();
                Assert.ThrowsAny<Exception>(() => TypesManager.GetTypesImplementingInterface(typeof(IReflectedMarker)));
            }
            finally
            {
                TypesManager.AssemblyCollector = previous;
            }
        }

        [Fact]
        public void AssemblyFoldersAreLoadedIntoTheDomain()
        {
            string directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            // A file that is not an assembly sits beside the plugin, so loading the folder has to
            // get past it.
            File.WriteAllText(Path.Combine(directory, "notes.txt"), "not an assembly");
            // The plugin references the attribute's assembly and this test assembly, which defines
            // BindTarget; its type is later found by name since nothing here can name it at
            // compile time.
            CompilerParameters parameters = new CompilerParameters(new[] { typeof(BindAttribute).Assembly.Location, typeof(ReflectionTests).Assembly.Location },
                Path.Combine(directory, "FolderPlugin.dll"));
            CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(parameters,
                "[Alretro.Reflection.Bind(typeof(Alretro.Tests.BindTarget))] public class FolderPlugin { }");
            Assert.Empty(results.Errors);

            IAssemblyCollector previous = TypesManager.AssemblyCollector;
            AppDomainAssemblyCollector.BindApplicationDomain();
            try
            {
                AppDomainAssemblyCollector.AddAssemblyDirectory(directory);
                AppDomainAssemblyCollector.LoadAllAssemblies(false);
                // A dynamic assembly is present in the domain when Rebuild runs.
                AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("DynamicBeside"), AssemblyBuilderAccess.Run);

                TypesManager.AssemblyCollector = new AppDomainAssemblyCollector();
                TypesManager.Rebuild();
                Assert.Contains("FolderPlugin", TypesManager.GetBoundTypes(typeof(BindTarget)).Select(t => t.Name));
                AppDomainAssemblyCollector.ClearAssemblyDirectories();
            }
            finally
            {
                AppDomainAssemblyCollector.UnbindApplicationDomain();
                TypesManager.AssemblyCollector = previous;
                TypesManager.Clear();
            }
            // The finally block must leave the domain unbound.
            Assert.False(AppDomainAssemblyCollector.IsApplicationDomainBound);
        }
    }
}
