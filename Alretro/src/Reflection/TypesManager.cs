/*
 * Indexes the exported types of the assemblies supplied by AssemblyCollector into static caches
 * and answers lookups from them. Rebuild scans each non-dynamic assembly, recording every type
 * plus the relations declared through AssociateAttribute and BindAttribute; the query methods then
 * read those caches. Queries throw until Rebuild has run, and Clear returns the class to that
 * unbuilt state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Alretro.Reflection
{
    public static class TypesManager
    {
        /// <summary>
        /// Default source of assemblies; replacing it has no effect on the caches until Rebuild
        /// runs again.
        /// </summary>
        private static IAssemblyCollector assemblyCollector = new StaticAssemblyCollector();

        public static IAssemblyCollector AssemblyCollector { get { return assemblyCollector; } set { assemblyCollector = value; } }

        /// <summary>
        /// All three caches are null before the first Rebuild and after Clear; IsBuild requires
        /// every one of them to be set.
        /// </summary>
        private static List<Type> allTypes = null;
        /// <summary>
        /// Bind relations stored in both directions: a type bound to another is listed under it,
        /// and the other is listed under the type.
        /// </summary>
        private static Dictionary<Type, List<Type>> boundTypes = null;
        /// <summary>
        /// Maps an associated type, then a referencing type, to the types whose AssociateAttribute
        /// names that pair.
        /// </summary>
        private static Dictionary<Type, Dictionary<Type, List<Type>>> associatedTypes = null;

        public static bool IsBuild { get { return boundTypes != null && associatedTypes != null && allTypes != null; } }

        /// <summary>
        /// Checks types implementing specified interface.
        /// </summary>
        /// <param name="interfaceType">Type of interface to be checked.</param>
        /// <returns>Array of types implementing interface.</returns>
        public static Type[] GetTypesImplementingInterface(Type interfaceType)
        {
            // Queries are valid only after Rebuild; calling one before it throws a plain
            // Exception.
            if (!IsBuild)
                throw new Exception("");

            List<Type> types = new List<Type>();
            foreach (Type type in allTypes)
            {
                // Matches by exact Type equality, so a constructed generic interface is not found
                // when its open definition is passed.
                if (type.GetTypeInfo().ImplementedInterfaces.Contains(interfaceType))
                    types.Add(type);
            }

            return types.ToArray();
        }
        /// <summary>
        /// Returns all types bound to specified class.
        /// </summary>
        /// <param name="boundToType">Type of class that have to be found.</param>
        /// <returns>Array of types bound t class specified in parameter</returns>
        public static Type[] GetBoundTypes(Type boundToType)
        {
            if (!IsBuild)
                throw new Exception("");

            // Unknown types give an empty array; ToArray returns a copy, so callers cannot change
            // the cache.
            if (boundTypes.ContainsKey(boundToType))
                return boundTypes[boundToType].ToArray();
            else
                return new Type[0];
        }
        /// <summary>
        /// Returns all types bound to to <paramref name="associatedToType"/> and referencing <paramref name="referencingType"/> as parameter.
        /// </summary>
        /// <param name="associatedToType">Type with which returned type will have Associate attribute.</param>
        /// <param name="referencingType">Type of attribute in returned type.</param>
        /// <returns>Array of types according to conditions.</returns>
        public static Type[] GetAssociatedTypes(Type associatedToType, Type referencingType)
        {
            if (!IsBuild)
                throw new Exception("");

            // A missing key at either level yields an empty array rather than an exception.
            if (!associatedTypes.ContainsKey(associatedToType))
                return new Type[0];
            else if (!associatedTypes[associatedToType].ContainsKey(referencingType))
                return new Type[0];
            else
                return associatedTypes[associatedToType][referencingType].ToArray();
        }
        /// <summary>
        /// Rebuilds cache of sources using TypesManager().
        /// </summary>
        public static void Rebuild()
        {
            // Existing caches are cleared and reused, so each Rebuild starts from empty; with a
            // null AssemblyCollector the caches stay empty but IsBuild becomes true.
            if (associatedTypes == null)
                associatedTypes = new Dictionary<Type, Dictionary<Type, List<Type>>>();
            else
                associatedTypes.Clear();
            if (boundTypes == null)
                boundTypes = new Dictionary<Type, List<Type>>();
            else
                boundTypes.Clear();
            if (allTypes == null)
                allTypes = new List<Type>();
            else
                allTypes.Clear();

            if (AssemblyCollector != null)
            {
                // Dynamic assemblies have no exported types to index, and asking for them throws.
                foreach (Assembly a in AssemblyCollector.Assemblies.Where(assembly => !assembly.IsDynamic))
                {
                    // An assembly listed twice adds no duplicate types, because of the Contains
                    // checks here and below.
                    foreach (Type t in a.ExportedTypes)
                    {
                        if (!allTypes.Contains(t))
                            allTypes.Add(t);

                        // Passing true also returns attributes that base classes declare as
                        // inheritable, so subclasses of a marked type can be indexed under the
                        // same relations.
                        IEnumerable<Attribute> attrs = t.GetTypeInfo().GetCustomAttributes(true).Cast<Attribute>();
                        if (attrs != null)
                        {
                            foreach (Attribute attr in attrs)
                            {
                                if (attr is AssociateAttribute)
                                {
                                    AssociateAttribute associate = attr as AssociateAttribute;
                                    if (!associatedTypes.ContainsKey(associate.AssociatedType))
                                        associatedTypes[associate.AssociatedType] = new Dictionary<Type, List<Type>>();
                                    if (!associatedTypes[associate.AssociatedType].ContainsKey(associate.ReferencingType))
                                        associatedTypes[associate.AssociatedType][associate.ReferencingType] = new List<Type>();
                                    if (!associatedTypes[associate.AssociatedType][associate.ReferencingType].Contains(t))
                                        associatedTypes[associate.AssociatedType][associate.ReferencingType].Add(t);
                                }
                                else if (attr is BindAttribute)
                                {
                                    BindAttribute bind = attr as BindAttribute;
                                    // A class A whose BindAttribute has BoundType B leaves
                                    // boundTypes[B] containing A and boundTypes[A] containing B,
                                    // so GetBoundTypes works from either side.
                                    if (!boundTypes.ContainsKey(bind.BoundType))
                                        boundTypes[bind.BoundType] = new List<Type>();
                                    if (!boundTypes[bind.BoundType].Contains(t))
                                        boundTypes[bind.BoundType].Add(t);
                                    if (!boundTypes.ContainsKey(t))
                                        boundTypes[t] = new List<Type>();
                                    if (!boundTypes[t].Contains(bind.BoundType))
                                        boundTypes[t].Add(bind.BoundType);
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Clears cache of data.
        /// </summary>
        public static void Clear()
        {
            // Does nothing when the caches are not fully built; otherwise all three are dropped
            // and queries throw until the next Rebuild.
            if (IsBuild)
            {
                allTypes = null;
                boundTypes = null;
                associatedTypes = null;
            }
        }
    }
}
