/*
 * Builds hash codes by chaining values through an immutable struct: each step multiplies the
 * running value by 31 and adds the next value's hash, starting from 17, so every result must be
 * reassigned or chained.
 */
using System.Collections.Generic;

namespace Alretro.Core
{
    public struct HashCode
    {
        private readonly int hashCode;

        public HashCode(int hashCode)
        {
            this.hashCode = hashCode;
        }

        public static HashCode Start => new HashCode(17);

        public static implicit operator int(HashCode hashCode) => hashCode.GetHashCode();


        public HashCode Hash<T>(T obj)
        {
            // Default values such as null or 0 count as 0, so null needs no check; Start.Hash(5)
            // gives 5 + 17 * 31 = 532.
            var h = EqualityComparer<T>.Default.Equals(obj, default(T)) ? 0 : obj.GetHashCode();
            h = h + this.hashCode * 31;
            return new HashCode(h);
        }

        public HashCode HashArray<T>(T[] obj)
        {
            HashCode returnValue = this;
            if (obj != null)
            {
                foreach (T value in obj)
                {
                    returnValue = returnValue.Hash(value);
                }
            }
            returnValue = new HashCode(returnValue.hashCode * 31);
            return returnValue;
        }

        public override int GetHashCode() => hashCode;
    }
}
