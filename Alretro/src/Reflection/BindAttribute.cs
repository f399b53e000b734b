using System;

namespace Alretro.Reflection
{
    /// <summary>
    /// Binds the marked class to BoundType; TypesManager lists the link in both directions.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BindAttribute : Attribute
    {
        public BindAttribute(Type boundType)
        {
            BoundType = boundType;
        }

        public Type BoundType { get; private set; }
    }
}
