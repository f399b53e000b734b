/*
 * Provides circular index stepping over arrays, wrapping past either end, plus generic IndexOf
 * shortcuts that forward to Array.IndexOf.
 */
using System;

namespace Alretro.Extension
{
    public static class ArrayExtensions
    {
        public static int GetNextIndex(this Array array, int currentIndex)
        {
            int possibleIndex = (currentIndex + 1) % array.Length;
            if (possibleIndex < 0)
                possibleIndex += array.Length;
            return possibleIndex;
        }


        public static int GetPreviousIndex(this Array array, int currentIndex)
        {
            // For length 3 and index 0, -1 % 3 is -1, so adding the length gives 2; an empty array
            // throws DivideByZeroException here and in GetNextIndex.
            int possibleIndex = (currentIndex - 1) % array.Length;
            if (possibleIndex < 0)
                possibleIndex += array.Length;
            return possibleIndex;
        }

        public static int IndexOf<T>(this T[] array, T item) { return Array.IndexOf(array, item); }
        public static int IndexOf<T>(this T[] array, T item, int index) { return Array.IndexOf(array, item, index); }
        public static int IndexOf<T>(this T[] array, T item, int index, int count) { return Array.IndexOf(array, item, index, count); }
    }
}
