using System;

namespace Alretro.Reflection
{
    /// <summary>
    /// Associates the marked class with AssociatedType for ReferencingType; TypesManager indexes it
    /// by that pair.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class AssociateAttribute : Attribute
    {
        public AssociateAttribute(Type associatedType, Type referencingType)
        {
            AssociatedType = associatedType;
            ReferencingType = referencingType;
        }

        public Type AssociatedType { get; private set; }

        public Type ReferencingType { get; private set; }
    }
}
