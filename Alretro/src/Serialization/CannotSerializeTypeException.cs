/*
 * Exception that carries the Type which could not be serialized, readable and settable through
 * Type; only the two-argument constructor sets a message.
 */
using System;

namespace Alretro.Serialization
{
    public class CannotSerializeTypeException : Exception
    {
        private Type type;

        public Type Type { get { return type; } set { type = value; } }

        public CannotSerializeTypeException()
        {

        }
        public CannotSerializeTypeException(Type type)
        {
            this.type = type;
        }

        public CannotSerializeTypeException(string message, Type type) :base(message)
        {
            this.type = type;
        }
    }
}
