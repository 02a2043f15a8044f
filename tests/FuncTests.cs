/*
 * Unit tests fix the checksum and byte-comparison helpers to exact results on small arrays.
 */
using SettingPribors;
using Xunit;

namespace dllWorkPort.Tests
{
    public class FuncTests
    {
        [Fact]
        public void CheckSummIsLowByteOfComplementedSumWithoutLastByte()
        {
            // 0x84+0xFF+0x64 = 0x1E7, and its complemented low byte is 0x18; an empty array sums
            // to zero, which gives 0xFF.
            Assert.Equal(0x18, Func.calcCheckSumm(new byte[] { 0x84, 0xFF, 0x64, 0x18 }));
            Assert.Equal(0xFF, Func.calcCheckSumm(new byte[0]));
        }

        [Fact]
        public void ComparArrNeedsSameBytesInSameOrder()
        {
            Assert.True(Func.comparArr(new byte[] { 1, 2, 3 }, new byte[] { 1, 2, 3 }));
            Assert.False(Func.comparArr(new byte[] { 1, 2, 3 }, new byte[] { 1, 9, 3 }));
            Assert.False(Func.comparArr(new byte[] { 1, 2, 3 }, new byte[] { 1, 2 }));
        }
    }
}
