using System;
using System.Runtime.InteropServices;
using Xunit;

public partial class ExceptionReplayer
{
    public class Tests
    {
        private struct Point
        {
            public int X;
        }

        private static StackValue Unsigned(StackValue value)
        {
            value.SetFlags(32);
            return value;
        }

        #region Integer arithmetic

        [Fact]
        public void Int32AddAndMultiplySetOverflowAndCarry()
        {
            var sum = Int32Value.Add(new Int32Value(int.MaxValue), new Int32Value(1));
            Assert.Equal(int.MinValue, sum.AsInt32());
            Assert.Equal(1, sum.GetFlags());

            sum = Int32Value.Add(new Int32Value(-1), new Int32Value(1));
            Assert.Equal(0, sum.AsInt32());
            Assert.Equal(8, sum.GetFlags());

            var product = Int32Value.Multiply(new Int32Value(3), Unsigned(new Int32Value(5)));
            Assert.Equal(15, product.AsInt32());
            Assert.Equal(0, product.GetFlags());
            Assert.Equal(8, Int32Value.Multiply(new Int32Value(0x10000), Unsigned(new Int32Value(0x10000))).GetFlags());
            Assert.Equal(1, Int32Value.Multiply(new Int32Value(0x10000), new Int32Value(0x10000)).GetFlags());
        }

        [Fact]
        public void Int32SignedAndUnsignedForms()
        {
            Assert.Equal(2, Int32Value.Compare(new Int32Value(-1), new Int32Value(1)).AsInt32());
            Assert.Equal(0, Int32Value.Compare(new Int32Value(-1), Unsigned(new Int32Value(1))).AsInt32());
            Assert.Equal(64, Int32Value.Compare(new Int32Value(7), new Int32Value(7)).AsInt32());
            Assert.Equal(-4, Int32Value.Divide(new Int32Value(-8), new Int32Value(2)).AsInt32());
            Assert.Equal(0x7FFFFFFC, Int32Value.Divide(new Int32Value(-8), Unsigned(new Int32Value(2))).AsInt32());
            Assert.Equal(-1, Int32Value.ShiftRight(new Int32Value(-2), new Int32Value(33)).AsInt32());
            Assert.Equal(int.MaxValue, Int32Value.ShiftRight(new Int32Value(-2), Unsigned(new Int32Value(1))).AsInt32());
            Assert.Equal(1, Int32Value.FromLong(new Int64Value(1L << 31)).GetFlags());
            var nor = Int32Value.BitwiseNor(new Int32Value(0), new Int32Value(1));
            Assert.Equal(-2, nor.AsInt32());
            Assert.Equal(2, nor.GetFlags());
        }

        [Fact]
        public void Int64SignedAndUnsignedForms()
        {
            Assert.Equal(-2L, Int64Value.Divide(new Int64Value(-6), new Int64Value(3)).AsInt64());
            Assert.Equal((long)(ulong.MaxValue / 2), Int64Value.Divide(new Int64Value(-1), Unsigned(new Int64Value(2))).AsInt64());
            Assert.Equal(2, Int64Value.Compare(new Int64Value(-1), new Int64Value(1)).AsInt32());
            Assert.Equal(0, Int64Value.Compare(new Int64Value(-1), Unsigned(new Int64Value(1))).AsInt32());
            Assert.Equal(long.MaxValue, Int64Value.ShiftRight(new Int64Value(-2), Unsigned(new Int64Value(1))).AsInt64());
            Assert.Equal(1, Int64Value.FromUInt64(new Int64Value(-1)).GetFlags());
            Assert.Equal(0, Int64Value.FromUInt64(new Int64Value(5)).GetFlags());
            Assert.Equal(255u, new Int64Value(-1).AsByte());
        }

        [Fact]
        public void ForwarderPicksSixtyFourBitsAndForwards()
        {
            Assert.Equal(8, IntPtr.Size);
            var quotient = ArithmeticForwarder.Quotient(new Int64Value(1L << 40), new Int64Value(2));
            Assert.Equal(1L << 39, quotient.GetValue());
            var nor = ArithmeticForwarder.BitwiseNor(new Int64Value(0), new Int64Value(1));
            Assert.Equal(-2L, nor.GetValue());
            Assert.Equal(-5L, new ArithmeticForwarder(new Int32Value(-5)).AsInt64());
        }

        #endregion

        #region Floating point, conversions and type checks

        [Fact]
        public void DoubleArithmeticAndInt64Overflow()
        {
            Assert.Equal(2.5, DoubleValue.Divide(new Int32Value(5), new DoubleValue(2)).ToDouble());
            Assert.Equal(-1.5, DoubleValue.Negate(DoubleValue.Add(new DoubleValue(1), new DoubleValue(0.5))).ToDouble());
            Assert.Equal(0, DoubleValue.CompareDoubles(new DoubleValue(double.NaN), new DoubleValue(1)).AsInt32());

            var big = DoubleValue.ConvertToInt64(new DoubleValue(1e19));
            Assert.Equal(1, big.GetFlags());
            var fits = DoubleValue.ConvertToInt64(Unsigned(new DoubleValue(1e19)));
            Assert.Equal(0, fits.GetFlags());
            Assert.Equal(10000000000000000000ul, fits.AsUInt64());
        }

        [Fact]
        public void ConversionsAndTypeChecks()
        {
            Assert.Equal(1, StackValue.CheckFinite(new DoubleValue(double.PositiveInfinity)).AsInt32());
            Assert.Equal(0, StackValue.CheckFinite(new DoubleValue(3)).AsInt32());

            Assert.Equal(64, StackValue.CheckAssignable(new BoxedValue(null), typeof(string)).AsInt32());
            Assert.Equal(64, StackValue.CheckAssignable(new BoxedValue(5), typeof(ValueType)).AsInt32());
            Assert.Equal(0, StackValue.CheckAssignable(new BoxedValue(5), typeof(string)).AsInt32());

            Assert.Equal(1, UIntValue.ConvertToUInt32(new UIntValue(0x80000000)).GetFlags());
            Assert.Equal(0, UIntValue.ConvertToUInt32(Unsigned(new UIntValue(0x80000000))).GetFlags());
            Assert.Equal(1, UIntValue.ConvertToUInt32(Unsigned(new Int64Value(1L << 32))).GetFlags());
        }

        #endregion

        #region Boxed structs and references

        [Fact]
        public void BoxedStructAssignDuplicateAndFields()
        {
            var field = typeof(Point).GetField("X");
            var boxed = new BoxedValue(new Point { X = 1 });
            Assert.Throws<ArgumentException>(() => boxed.Assign("text"));

            var copy = boxed.Duplicate();
            copy.SetFieldValue(field, 2);
            Assert.Equal(2, copy.GetFieldValue(field));
            Assert.Equal(1, boxed.GetFieldValue(field));

            var memory = Marshal.AllocHGlobal(Marshal.SizeOf<Point>());
            try
            {
                Marshal.StructureToPtr(new Point { X = 1 }, memory, false);
                var address = new Int64Value(memory.ToInt64());
                address.SetFieldValue(field, 3);
                Assert.Equal(3, address.GetFieldValue(field));
                Assert.Equal(memory.ToInt64(), address.AsInt64());
            }
            finally
            {
                Marshal.FreeHGlobal(memory);
            }
        }

        [Fact]
        public void ReferencesReadAndWrite()
        {
            var numbers = new int[2];
            var element = new ArrayElementAccessor(numbers, 1);
            element.Assign(5L);
            Assert.Equal(5, numbers[1]);

            var mirror = new ArrayElementAccessor(numbers, 0);
            new ConvertedValue(new Int32Value(0), mirror).Assign(7);
            Assert.Equal(7, numbers[0]);

            Assert.NotEqual(IntPtr.Zero, new MethodAccessor(typeof(Tests).GetMethod(nameof(ReferencesReadAndWrite))).AsIntPtr());

            var wrap = new VolatileValue(element);
            Assert.Equal(5, wrap.AsInt32());
            Assert.Throws<InvalidOperationException>(() => wrap.Duplicate());
        }

        [Fact]
        public void PointerWritesOnlyItsElement()
        {
            var memory = Marshal.AllocHGlobal(8);
            try
            {
                Marshal.WriteInt64(memory, -1);
                var pointer = new PointerAccessor(typeof(byte), memory);
                pointer.Assign(7);
                Assert.Equal((byte)7, pointer.GetValue());
                Assert.Equal(unchecked((long)0xFFFFFFFFFFFFFF07), Marshal.ReadInt64(memory));

                new PointerAccessor(typeof(double), memory).Assign(1.5f);
                Assert.Equal(1.5, new PointerAccessor(typeof(double), memory).ToDouble());
            }
            finally
            {
                Marshal.FreeHGlobal(memory);
            }
        }

        #endregion

        #region Byte reader and handler stack

        [Fact]
        public void ReadsBytesAndCompressedIntegers()
        {
            var reader = new ByteReader(new byte[] { 0xAB, 0x05, 0x81, 0x02, 0xC1, 0x02, 0x03, 0x04 });
            Assert.Equal(0xAB, reader.ReadByte());
            Assert.Equal(5u, reader.ReadUInt32());
            Assert.Equal(0x102u, reader.ReadUInt32());
            Assert.Equal(0x1020304u, reader.ReadUInt32());
        }

        [Fact]
        public void HandlerStackPushesMatchingEntries()
        {
            var first = new Bucket(1);
            var last = new Bucket(1);
            var inserter = new EntryInserter();
            inserter.AddNode(first);
            inserter.AddNode(new Bucket(2));
            inserter.AddNode(last);

            inserter.PushMatching(1);
            Assert.Equal(2, inserter.Depth());
            Assert.Same(last, inserter.PeekNode());
            Assert.Same(last, inserter.PopNode());
            Assert.Same(first, inserter.PopNode());
            Assert.Equal(0, inserter.Depth());
            Assert.Equal(0, inserter.GetLength());
        }

        #endregion
    }
}
