/*
 * Extension methods for BitArray that copy a range into a new array, join two arrays, compare them
 * bit by bit, convert to and from text with chosen true and false characters, pack bits into bytes
 * and reverse bit order. Every method except LoadFromString leaves the source array unchanged and
 * returns a new array or value. LoadFromString instead resizes and overwrites the array it is
 * called on.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Alretro.Extension
{
    public static class BitArrayExtensions
    {
        public static BitArray SubBitArray(this BitArray A, int start)
        {
            // A start at or past the end yields an empty array.
            int count = start >= A.Length ? 0 : (A.Length - start);
            // A bool array of length count gives count false bits, each of which the loop then
            // overwrites.
            BitArray returnValue = new BitArray(new bool[count]);
            for (int i = start; i < A.Length; i++)
            {
                // Source bit i lands at i - start, e.g. with start 3, source bit 5 becomes result
                // bit 2.
                returnValue[i - start] = A[i];
            }
            return returnValue;
        }

        public static BitArray SubBitArray(this BitArray A, int start, int count)
        {
            // A count of zero or below means copy from start to the end of the array.
            int modCount = count > 0 ? Math.Min(count, A.Length) : Math.Max(A.Length - start, 0);

            BitArray returnValue = new BitArray(new bool[modCount]);
            if (count > 0)
            {
                // Result bit i is source bit start + i, e.g. start 2 and count 3 copy source bits
                // 2, 3 and 4.
                for (int i = 0; i < modCount; i++)
                {
                    returnValue[i] = A[i + start];
                }
            }
            else
            {
                for (int i = start; i < A.Length; i++)
                {
                    returnValue[i - start] = A[i];
                }
            }
            return returnValue;
        }

        /// <summary>
        /// The result holds A's bits first, then bitArray's, e.g. lengths 3 and 2 give length 5,
        /// with the second array at indices 3 and 4.
        /// </summary>
        public static BitArray Concat(this BitArray A, BitArray bitArray)
        {
            BitArray returnValue = new BitArray(A.Length + bitArray.Length);
            for (int i = 0; i < A.Length; i++)
            {
                returnValue[i] = A[i];
            }
            for (int i = 0; i < bitArray.Length; i++)
            {
                returnValue[i + A.Length] = bitArray[i];
            }
            return returnValue;
        }

        /// <summary>
        /// Equal means the same length and the same value at every index; the loop returns at the
        /// first mismatch.
        /// </summary>
        public static bool Compare(this BitArray A, BitArray bitArray)
        {
            if (A.Length != bitArray.Length)
            {
                return false;
            }
            for (int i = 0; i < A.Length; i++)
            {
                if (A[i] != bitArray[i])
                {
                    return false;
                }
            }
            return true;
        }

        public static void LoadFromString(this BitArray A, string text, char trueItem, char falseItem)
        {
            // Bits are collected in a list first because the final length is known only after
            // every character has been checked.
            List<bool> values = new List<bool>();
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == trueItem)
                    values.Add(true);
                else if (text[i] == falseItem)
                    values.Add(false);
            }

            // Characters matching neither marker are skipped, so the array length equals the
            // number of marker characters.
            A.Length = values.Count;
            for (int i = 0; i < values.Count; i++)
            {
                A[i] = values[i];
            }
        }

        /// <summary>
        /// One character per bit in index order; an empty array gives an empty string.
        /// </summary>
        public static string ToString(this BitArray A, char trueItem, char falseItem)
        {
            string returnValue = "";
            foreach (bool at in A)
            {
                returnValue += (at ? trueItem : falseItem);
            }
            return returnValue;
        }

        /// <summary>
        /// Uses '1' for true and '0' for false, e.g. bits true, false, true give "101".
        /// </summary>
        public static string ToString(this BitArray A)
            => ToString(A, '1', '0');

        public static byte[] ToByteArray(this BitArray A)
        {
            // Length is rounded up to whole bytes, e.g. 10 bits give 2 bytes.
            byte[] outBytes = new byte[(int)Math.Ceiling(((A.Length) / 8.0f))];

            // Byte i collects elements 8i to 8i + 7.
            for (int i = 0; i < outBytes.Length; i++)
            {
                int start = (i * 8);
                byte currentByte = 0;
                for (int j = 0; j < 8 && (start + j) < A.Length; j++)
                {
                    if (A[(start + j)])
                    {
                        // Bit j of each byte holds element start + j, least significant bit first;
                        // unused high bits of the last byte stay 0.
                        currentByte = (byte)(currentByte | (1 << j));
                    }
                }
                outBytes[i] = currentByte;
            }

            return outBytes;
        }

        /// <summary>
        /// Result bit i is source bit Length - 1 - i, e.g. 1, 1, 0 becomes 0, 1, 1; the source is
        /// not modified.
        /// </summary>
        public static BitArray Reverse(this BitArray A)
        {
            BitArray returnArray = new BitArray(A.Length);
            int target = A.Length - 1;
            for (int i = 0; i < A.Length; i++)
            {
                returnArray[i] = A[target];
                target--;
            }
            return returnArray;
        }
    }
}
