using System;
using System.Collections.Generic;

public partial class ExceptionReplayer
{
    private abstract class EntryWriter
    {
        #region Methods
        public abstract void PushMatching(int hash);

        public abstract int GetLength();
        #endregion
    }

    private sealed class Bucket
    {
        #region Fields
        private readonly int hash;
        #endregion

        #region Constructors
        public Bucket(int hash)
        {
            this.hash = hash;
        }
        #endregion

        #region Public Methods
        public int GetHash() => hash;
        #endregion
    }

    private sealed partial class EntryInserter : EntryWriter
    {
        #region Fields
        private readonly Stack<int> indexStack;
        private readonly List<Bucket> entries;
        #endregion

        #region Constructors
        public EntryInserter()
        {
            entries = new List<Bucket>();
            indexStack = new Stack<int>();
        }
        #endregion

        #region Public Methods
        public void AddNode(Bucket node) => entries.Add(node);

        public Bucket PopNode() => entries[indexStack.Pop()];

        public Bucket PeekNode() => entries[indexStack.Peek()];

        public int Depth() => indexStack.Count;
        #endregion

        #region Methods: EntryWriter
        public override void PushMatching(int hash)
        {
            for (int index = 0; index < entries.Count; ++index)
            {
                if (entries[index].GetHash() == hash)
                {
                    indexStack.Push(index);
                }
            }
        }

        public override int GetLength() => 0;
        #endregion
    }

    private sealed partial class Int32Value : NumericValue
    {
        #region Fields
        private int value;
        #endregion

        #region Constructors
        public Int32Value(int value)
        {
            this.value = value;
        }
        #endregion

        #region Methods: NumericValue
        public override void Assign(object obj) => value = Convert.ToInt32(obj);
        public override Type GetRuntimeType() => typeof(int);
        public override bool AsBoolean() => value != 0;
        public override float AsSingle() => value;
        public override double ToDouble() => value;
        public override ulong AsUInt64() => (uint)value;
        public override IntPtr AsIntPtr() => new IntPtr(value);
        public override UIntPtr ToUIntPtr() => new UIntPtr((uint)value);

        public override int AsInt32() => value;
        public override uint AsUInt32() => (uint)value;
        public override long AsInt64() => value;

        public override object GetValue() => value;
        public override StackValue Duplicate()
        {
            Int32Value copy = new Int32Value(value);
            copy.SetFlags(GetFlags());
            return copy;
        }

        public override sbyte AsSByte() => (sbyte)value;
        public override short AsInt16() => (short)value;

        public override char AsChar() => (char)value;

        public override byte AsByte() => (byte)value;

        public override ushort AsUInt16() => (ushort)value;
        #endregion

        #region Operations
        public static StackValue Divide(StackValue left, StackValue right)
        {
            if ((right.GetFlags() & 32) != 0)
            {
                return new Int32Value((int)(left.AsUInt32() / right.AsUInt32()));
            }

            return new Int32Value(left.AsInt32() / right.AsInt32());
        }

        public static StackValue ShiftRight(StackValue left, StackValue right)
        {
            if ((right.GetFlags() & 32) != 0)
            {
                return new Int32Value((int)(left.AsUInt32() >> (right.AsInt32() & 31)));
            }

            return new Int32Value(left.AsInt32() >> (right.AsInt32() & 31));
        }

        public static StackValue Multiply(StackValue left, StackValue right)
        {
            uint leftBits = left.AsUInt32();
            uint rightBits = right.AsUInt32();
            ulong wide = (ulong)leftBits * rightBits;
            uint product = (uint)wide;
            Int32Value result = new Int32Value((int)product);
            int flags = 0;
            if (((leftBits ^ product) & (rightBits ^ product) & 0x80000000u) != 0u)
            {
                flags |= 1;
            }

            if (((leftBits ^ ((leftBits ^ rightBits) & (rightBits ^ product))) & 0x80000000u) != 0u)
            {
                flags |= 8;
            }

            if ((right.GetFlags() & 32) != 0)
            {
                if ((wide >> 32) != 0ul)
                {
                    flags |= 8;
                }
            }
            else
            {
                if ((long)(int)leftBits * (int)rightBits != (int)product)
                {
                    flags |= 1;
                }
            }

            result.SetFlags(flags);
            return result;
        }

        public static StackValue BitwiseNor(StackValue left, StackValue right)
        {
            uint bits = ~left.AsUInt32() & ~right.AsUInt32();
            Int32Value result = new Int32Value((int)bits);
            int flags = 0;
            if (bits == 0u)
            {
                flags |= 64;
            }
            else if ((bits >> 31) != 0u)
            {
                flags |= 2;
            }

            result.SetFlags(flags);
            return result;
        }

        public static StackValue ShiftLeft(StackValue left, StackValue right)
        {
            return new Int32Value(left.AsInt32() << (right.AsInt32() & 31));
        }

        public static StackValue Compare(StackValue left, StackValue right)
        {
            int flags = 0;
            if ((right.GetFlags() & 32) != 0)
            {
                uint leftBits = left.AsUInt32();
                uint rightBits = right.AsUInt32();
                if (leftBits == rightBits)
                {
                    flags |= 64;
                }
                else if (leftBits < rightBits)
                {
                    flags |= 2;
                }
            }
            else
            {
                int leftValue = left.AsInt32();
                int rightValue = right.AsInt32();
                if (leftValue == rightValue)
                {
                    flags |= 64;
                }
                else if (leftValue < rightValue)
                {
                    flags |= 2;
                }
            }

            return new Int32Value(flags);
        }

        public static StackValue BitwiseNand(StackValue left, StackValue right)
        {
            uint bits = ~left.AsUInt32() | ~right.AsUInt32();
            Int32Value result = new Int32Value((int)bits);
            int flags = 0;
            if (bits == 0u)
            {
                flags |= 64;
            }
            else if ((bits >> 31) != 0u)
            {
                flags |= 2;
            }

            result.SetFlags(flags);
            return result;
        }

        public static StackValue FromLong(StackValue source)
        {
            ulong bits = source.AsUInt64();
            int flags = 0;
            if (bits > int.MaxValue)
            {
                flags |= 1;
            }

            Int32Value result = new Int32Value((int)bits);
            result.SetFlags(flags);
            return result;
        }

        public static StackValue Add(StackValue left, StackValue right)
        {
            uint leftBits = left.AsUInt32();
            uint rightBits = right.AsUInt32();
            uint sum = leftBits + rightBits;
            Int32Value result = new Int32Value((int)sum);
            int flags = 0;
            if (((leftBits ^ sum) & (rightBits ^ sum) & 0x80000000u) != 0u)
            {
                flags |= 1;
            }

            if (((leftBits ^ ((leftBits ^ rightBits) & (rightBits ^ sum))) & 0x80000000u) != 0u)
            {
                flags |= 8;
            }

            result.SetFlags(flags);
            return result;
        }

        public static StackValue Remainder(StackValue left, StackValue right)
        {
            if ((right.GetFlags() & 32) != 0)
            {
                return new Int32Value((int)(left.AsUInt32() % right.AsUInt32()));
            }

            return new Int32Value(left.AsInt32() % right.AsInt32());
        }
        #endregion
    }

    private sealed class Int64Value : NumericValue
    {
        #region Fields
        private long value;
        #endregion

        #region Constructors
        public Int64Value(long value)
        {
            this.value = value;
        }
        #endregion

        #region Methods: NumericValue
        public override void Assign(object obj) => value = Convert.ToInt64(obj);
        public override Type GetRuntimeType() => typeof(long);
        public override bool AsBoolean() => value != 0;
        public override float AsSingle() => value;
        public override double ToDouble() => value;
        public override ulong AsUInt64() => (ulong)value;
        public override IntPtr AsIntPtr() => new IntPtr(value);
        public override UIntPtr ToUIntPtr() => new UIntPtr((ulong)value);

        public override int AsInt32() => (int)value;
        public override uint AsUInt32() => (uint)value;
        public override long AsInt64() => value;

        public override object GetValue() => value;
        public override StackValue Duplicate()
        {
            Int64Value copy = new Int64Value(value);
            copy.SetFlags(GetFlags());
            return copy;
        }

        public override sbyte AsSByte() => (sbyte)value;
        public override short AsInt16() => (short)value;

        public override char AsChar() => (char)value;

        public override byte AsByte() => (byte)value;

        public override ushort AsUInt16() => (ushort)value;
        #endregion

        #region Operations
        public static StackValue Divide(StackValue left, StackValue right)
        {
            if ((right.GetFlags() & 32) != 0)
            {
                return new Int64Value((long)(left.AsUInt64() / right.AsUInt64()));
            }

            return new Int64Value(left.AsInt64() / right.AsInt64());
        }

        public static StackValue ShiftRight(StackValue left, StackValue right)
        {
            if ((right.GetFlags() & 32) != 0)
            {
                return new Int64Value((long)(left.AsUInt64() >> (right.AsInt32() & 63)));
            }

            return new Int64Value(left.AsInt64() >> (right.AsInt32() & 63));
        }

        public static StackValue Compare(StackValue left, StackValue right)
        {
            int flags = 0;
            if ((right.GetFlags() & 32) != 0)
            {
                ulong leftBits = left.AsUInt64();
                ulong rightBits = right.AsUInt64();
                if (leftBits == rightBits)
                {
                    flags |= 64;
                }
                else if (leftBits < rightBits)
                {
                    flags |= 2;
                }
            }
            else
            {
                long leftValue = left.AsInt64();
                long rightValue = right.AsInt64();
                if (leftValue == rightValue)
                {
                    flags |= 64;
                }
                else if (leftValue < rightValue)
                {
                    flags |= 2;
                }
            }

            return new Int32Value(flags);
        }

        public static StackValue BitwiseNor(StackValue left, StackValue right)
        {
            ulong bits = ~left.AsUInt64() & ~right.AsUInt64();
            Int64Value result = new Int64Value((long)bits);
            int flags = 0;
            if (bits == 0ul)
            {
                flags |= 64;
            }
            else if ((bits >> 63) != 0ul)
            {
                flags |= 2;
            }

            result.SetFlags(flags);
            return result;
        }

        public static StackValue FromUInt64(StackValue source)
        {
            ulong bits = source.AsUInt64();
            int flags = 0;
            if (bits > long.MaxValue)
            {
                flags |= 1;
            }

            Int64Value result = new Int64Value((long)bits);
            result.SetFlags(flags);
            return result;
        }
        #endregion
    }

    private sealed partial class ArithmeticForwarder : NumericValue
    {
        #region Fields
        private readonly StackValue inner;
        #endregion

        #region Constructors
        public ArithmeticForwarder(StackValue value)
        {
            inner = value;
        }
        #endregion

        #region Methods: NumericValue
        public override object GetValue() => inner.GetValue();
        public override StackValue Duplicate() => new ArithmeticForwarder(inner.Duplicate());
        public override void Assign(object obj) => inner.Assign(obj);

        public override long AsInt64() => inner.AsInt64();

        public override uint AsUInt32() => inner.AsUInt32();
        #endregion

        #region Operations
        public static StackValue BitwiseNor(StackValue left, StackValue right)
        {
            if (IntPtr.Size != 4)
            {
                return Int64Value.BitwiseNor(left, right);
            }

            return Int32Value.BitwiseNor(left, right);
        }

        public static StackValue Quotient(StackValue left, StackValue right)
        {
            if (IntPtr.Size != 4)
            {
                return Int64Value.Divide(left, right);
            }

            return Int32Value.Divide(left, right);
        }

        public static StackValue Normalize(StackValue source)
        {
            if (IntPtr.Size != 4)
            {
                return Int64Value.FromUInt64(source);
            }

            return Int32Value.FromLong(source);
        }

        public static StackValue RightShift(StackValue left, StackValue right)
        {
            if (IntPtr.Size == 4)
            {
                return Int32Value.ShiftRight(left, right);
            }

            return Int64Value.ShiftRight(left, right);
        }

        public static StackValue CompareOrdered(StackValue left, StackValue right)
        {
            if (IntPtr.Size != 4)
            {
                return Int64Value.Compare(left, right);
            }

            return Int32Value.Compare(left, right);
        }
        #endregion
    }
}
