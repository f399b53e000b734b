/*
 * Checks small helpers from the core and extension libraries, one fact each: wrapping array
 * indexes, bit array parsing, slicing and packing, type relation queries, sibling reads on an XML
 * reader, chained hash codes, and a scoped replacement of the system clock. The tests share no
 * state except SystemDateTime, which the clock test expects back on its default provider once its
 * block ends.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;
using Alretro.Core;
using Alretro.Extension;
using Xunit;

namespace Alretro.Tests
{
    public class CoreTests
    {
        [Fact]
        public void ArrayIndexesWrapAround()
        {
            int[] array = { 5, 6, 7, 8, 9 };
            // On a five-element array the index after 4 wraps to 0 and the one before 0 wraps to
            // 4; IndexOf(5, 1) starts searching at index 1, so the 5 at index 0 is not found and
            // -1 comes back.
            Assert.Equal(0, array.GetNextIndex(4));
            Assert.Equal(4, array.GetPreviousIndex(0));
            Assert.Equal(3, array.IndexOf(8));
            Assert.Equal(-1, array.IndexOf(5, 1));
        }

        [Fact]
        public void BitArraysAreCutJoinedAndPacked()
        {
            BitArray bits = new BitArray(0);
            // Characters other than the two given are skipped, so '1','x','0','1','1','0','
            // ','0','1','0','1','0' keeps ten bits, 1011001010; a SubBitArray length of 0 or below
            // means the rest of the array.
            bits.LoadFromString("1x0110 01010", '1', '0');
            Assert.Equal("1011001010", bits.ToString('1', '0'));
            Assert.Equal("11001010", bits.SubBitArray(2).ToString('1', '0'));
            Assert.Equal("110", bits.SubBitArray(2, 3).ToString('1', '0'));
            Assert.Equal("11001010", bits.SubBitArray(2, 0).ToString('1', '0'));
            Assert.Equal("11001010", bits.SubBitArray(2, -3).ToString('1', '0'));
            Assert.Equal("0101001101", bits.Reverse().ToString('1', '0'));
            Assert.True(bits.SubBitArray(0, 2).Concat(bits.SubBitArray(2)).Compare(bits));
            Assert.False(bits.Compare(bits.Reverse()));
            // Bits pack low bit first: bits 0 to 7 (1,0,1,1,0,0,1,0) set bits 0, 2, 3 and 6,
            // giving 1+4+8+64 = 0x4D, and the last two bits (1,0) give 0x01.
            Assert.Equal(new byte[] { 0x4D, 0x01 }, bits.ToByteArray());
        }

        private interface IMarker { }
        private class Marked : IMarker { }

        [Fact]
        public void TypesKnowTheirRelations()
        {
            Assert.True(typeof(string).IsNullable());
            Assert.True(typeof(int?).IsNullable());
            Assert.False(typeof(int).IsNullable());
            Assert.True(typeof(Marked).IsChildTypeOf(typeof(IMarker)));
            Assert.False(typeof(IMarker).IsChildTypeOf(typeof(Marked)));
            Assert.True(typeof(IMarker).IsParentTypeOf(typeof(Marked)));
        }

        [Fact]
        public void ReadToNextSiblingSkipsChildrenAndStopsAtTheParentsEnd()
        {
            // The fragment level lets the reader accept two top-level elements, so the last call
            // must stop at the end of list rather than move on to tail.
            XmlReader reader = XmlReader.Create(new StringReader("<list><a><x/><y>t</y></a><b/><c>text</c></list><tail/>"),
                new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Fragment });
            reader.ReadToFollowing("a");
            Assert.True(reader.ReadToNextSibling());
            Assert.Equal("b", reader.LocalName);
            Assert.True(reader.ReadToNextSibling());
            Assert.Equal("c", reader.LocalName);
            Assert.False(reader.ReadToNextSibling());
        }

        [Fact]
        public void HashCodesFollowValuesAndOrder()
        {
            int first = HashCode.Start.Hash(1).Hash("a").HashArray(new[] { 1, 2 });
            int same = HashCode.Start.Hash(1).Hash("a").HashArray(new[] { 1, 2 });
            int swapped = HashCode.Start.Hash(1).Hash("a").HashArray(new[] { 2, 1 });
            Assert.Equal(first, same);
            Assert.NotEqual(first, swapped);
            // With both inputs null the expected value is the start seed times 31 twice with
            // nothing added, so nulls still shift the hash.
            Assert.Equal((17 * 31 + 0) * 31, (int)HashCode.Start.Hash<string>(null).HashArray<int>(null));
        }

        [Fact]
        public void ChangeBlockSetsSystemTimeForItsScope()
        {
            DateTime fixedTime = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            using (new SystemDateTimeChangeBlock(new ConstantDateTimeProvider(fixedTime)))
            {
                Assert.Equal(fixedTime, SystemDateTime.UtcNow);
            }
            Assert.Same(DateTimeProvider.Default, SystemDateTime.Provider);
            Assert.True((SystemDateTime.UtcNow - DateTime.UtcNow).Duration() < TimeSpan.FromMinutes(1));
            Assert.Throws<ArgumentNullException>(() => SystemDateTime.Provider = null);
        }
    }
}
