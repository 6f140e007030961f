/*
 * Tests small general helpers: byte-array comparison, a polling wait that is cancelled at a
 * timeout, resource lookup by name, and unit conversion between points, millimetres and himetric.
 */
using System;
using Torbenix.RenmeVia.Utils.General;
using Xunit;

namespace Torbenix.Tests.Library
{
    public class GeneralTests
    {
        [Fact]
        public void BinariesAreComparedInBlocksAndTail()
        {
            // Thirteen bytes; the mismatches at index 3 and at index 12, the last byte, test an
            // early position and the very end.
            byte[] first = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13 };
            Assert.True(BinaryHelper.AreBinariesEqual(first, (byte[])first.Clone()));
            Assert.True(BinaryHelper.AreBinariesEqual(null, null));
            Assert.False(BinaryHelper.AreBinariesEqual(first, null));
            // Twelve zero bytes against thirteen bytes also checks that a length difference gives
            // false.
            Assert.False(BinaryHelper.AreBinariesEqual(first, new byte[12]));
            foreach (int index in new[] { 3, 12 })
            {
                var second = (byte[])first.Clone();
                second[index] = 0;
                Assert.False(BinaryHelper.AreBinariesEqual(first, second));
            }
        }

        [Fact]
        public void WaitEndsWhenTheConditionIsMet()
        {
            int calls = 0;
            // The condition first holds on its third call, and the count of 3 shows that no call
            // follows the one that succeeded.
            ConcurrencyHelper.CheckAndWaitForCondition(10, 5000, () => ++calls == 3);
            Assert.Equal(3, calls);
        }

        [Fact]
        public void WaitIsCancelledAtTheTimeout()
        {
            Exception ex = Record.Exception(() => ConcurrencyHelper.CheckAndWaitForCondition(10, 200, () => false));
            // The cancellation is accepted either directly or as the inner exception of a wrapper;
            // ex.ToString() is the failure message.
            Assert.True(ex is OperationCanceledException || ex?.InnerException is OperationCanceledException, ex?.ToString());
        }

        [Fact]
        public void UnknownResourceGivesNull()
        {
            Assert.Null(ResourcesHelper.ExtractResource("Torbenix.RenmeVia.Utils.NoSuchResource.bin"));
        }

        [Fact]
        public void UnitsAreConverted()
        {
            // 72 points is one inch, which is 2540 himetric and 25.4 mm, reported here as 25.
            Assert.Equal(2540, UnitsConverter.PointsToHimetrics(72));
            Assert.Equal(25, UnitsConverter.PointsToMillimeters(72));
            // 10 mm is about 28.35 points, compared to two decimals.
            Assert.Equal(28.35f, UnitsConverter.MillimetersToPoints(10), 2);
        }
    }
}
