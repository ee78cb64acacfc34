/*
 * Represents values held on an evaluation stack, built on an abstract StackValue that stores
 * integer status flags and converts its held object to the primitive types. DoubleValue, UIntValue
 * and BoxedValue override the conversions for their own storage. The static helpers read their
 * operands through these conversions and return new StackValues, reporting outcomes as flag bits
 * that callers read back through GetFlags: 1 means out of range or not finite, 64 means equal or
 * assignable, and 2 means less-than. Bit 32 on an operand selects a different reading: unsigned in
 * the conversions, single precision in CheckFinite.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

public partial class ExceptionReplayer
{
    #region Nested type: DoubleValue

    private sealed partial class DoubleValue : NumericValue
    {
        /// <summary>
        /// Assign stores into this field by unboxing, so it throws InvalidCastException unless the
        /// object is a boxed double.
        /// </summary>
        private double number;

        public override int AsInt32()
        {
            // The cast truncates toward zero without a range check, unlike the base class's
            // Convert-based rounding. For example, 3.7 gives 3 here but 4 through Convert.ToInt32.
            return (int)number;
        }

        public static StackValue FromValue(StackValue value)
        {
            return new DoubleValue(value.ToDouble());
        }

        public override byte AsByte()
        {
            return (byte)number;
        }

        public static StackValue CompareDoubles(StackValue left, StackValue right)
        {
            var leftValue = left.ToDouble();
            var rightValue = right.ToDouble();
            // An equal pair gives 64, and left less than right gives 2. Any other result gives 0,
            // including greater-than and every comparison with NaN, because NaN compares false
            // both ways.
            var flags = 0;
            if (leftValue == rightValue)
                flags |= 64;
            else if (leftValue < rightValue)
                flags |= 2;
            return new Int32Value(flags);
        }

        public override uint AsUInt32()
        {
            return (uint)number;
        }

        public static StackValue FromUInt64(StackValue value)
        {
            var raw = value.AsUInt64();
            // With bit 32 set, the 64 bits are read as unsigned, otherwise as a signed long. For
            // example, all bits set gives about 1.8446744073709552E19 with the bit and -1.0
            // without it.
            if ((value.GetFlags() & 32) != 0)
                return new DoubleValue(raw);
            return new DoubleValue((long)raw);
        }

        public override double ToDouble()
        {
            return number;
        }

        public override short AsInt16()
        {
            return (short)number;
        }

        public static StackValue Remainder(StackValue left, StackValue right)
        {
            // This follows C# floating remainder rules: the result takes the dividend's sign, and
            // a zero divisor gives NaN rather than an exception.
            return new DoubleValue(left.ToDouble() % right.ToDouble());
        }

        public static StackValue Add(StackValue left, StackValue right)
        {
            return new DoubleValue(left.ToDouble() + right.ToDouble());
        }

        public override ulong AsUInt64()
        {
            return (ulong)number;
        }

        public static StackValue Divide(StackValue left, StackValue right)
        {
            // A zero divisor yields infinity or NaN and never throws.
            return new DoubleValue(left.ToDouble() / right.ToDouble());
        }

        public override float AsSingle()
        {
            return (float)number;
        }

        public override Type GetRuntimeType()
        {
            return typeof(double);
        }

        public override bool AsBoolean()
        {
            // Convert.ToBoolean on a double is true for any nonzero value, so NaN also gives true.
            return Convert.ToBoolean(number);
        }

        public static StackValue Multiply(StackValue left, StackValue right)
        {
            return new DoubleValue(left.ToDouble() * right.ToDouble());
        }

        public static StackValue Negate(StackValue value)
        {
            return new DoubleValue(-value.ToDouble());
        }

        public static StackValue ConvertToInt64(StackValue value)
        {
            var source = value.ToDouble();
            // The range tests are written so that NaN fails both and is flagged. The result is
            // still computed and returned when flagged, so callers must check bit 1.
            var flags = 0;
            long result;
            if ((value.GetFlags() & 32) != 0)
            {
                // The open interval from -1 to 2^64 admits every value that truncates into ulong.
                // For example, -0.5 truncates to 0 and passes.
                if (!(source > -1.0 && source < 18446744073709551616.0))
                    flags |= 1;
                // Converting through ulong and then reinterpreting keeps the unsigned bits, so
                // 2^63 comes out as long.MinValue.
                result = (long)(ulong)source;
            }
            else
            {
                // The lower bound is the closest double below -2^63, so -2^63 itself passes and
                // anything smaller is flagged. The upper bound 2^63 is excluded.
                if (!(source > -9223372036854777856.0 && source < 9223372036854775808.0))
                    flags |= 1;
                result = (long)source;
            }

            StackValue converted = new Int64Value(result);
            converted.SetFlags(flags);
            return converted;
        }

        public override char AsChar()
        {
            // The conversion goes through ushort and then to char.
            return (char)(ushort)number;
        }

        public override void Assign(object value)
        {
            number = (double)value;
        }

        public override sbyte AsSByte()
        {
            return (sbyte)number;
        }

        public override long AsInt64()
        {
            return (long)number;
        }

        public override ushort AsUInt16()
        {
            return (ushort)number;
        }

        public override UIntPtr AsNUInt()
        {
            ulong raw;
            // A four-byte pointer size means a 32-bit process, so the value is narrowed to uint
            // before UIntPtr is built.
            if (IntPtr.Size != 4)
                raw = (ulong)number;
            else
                raw = (uint)number;
            return new UIntPtr(raw);
        }
    }

    #endregion Nested type: DoubleValue

    #region Nested type: BoxedValue

    private sealed partial class BoxedValue : NumericValue
    {
        /// <summary>
        /// This field holds a boxed struct or null, as enforced by Assign.
        /// </summary>
        private object boxedValue;

        public BoxedValue(object value)
        {
            boxedValue = value;
        }

        public override Type GetRuntimeType()
        {
            // It reports ValueType rather than the boxed struct's actual type.
            return typeof(ValueType);
        }

        public override void Assign(object value)
        {
            // Null is accepted, but any reference-type object is rejected.
            if (value != null && !(value is ValueType))
                throw new ArgumentException();

            boxedValue = value;
        }

        /// <summary>
        /// Returning the same box would let a SetFieldValue on the copy alter the original. Each
        /// instance field is therefore copied into a fresh default instance. Nested structs are
        /// copied by value, but reference fields stay shared.
        /// </summary>
        public override StackValue Duplicate()
        {
            object copy = null;
            if (boxedValue != null)
            {
                var type = boxedValue.GetType();
                var fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                copy = Activator.CreateInstance(type);
                foreach (var field in fields)
                    field.SetValue(copy, field.GetValue(boxedValue));
            }

            return new BoxedValue(copy);
        }

        public override object GetValue()
        {
            return boxedValue;
        }
    }

    #endregion Nested type: BoxedValue

    #region Nested type: StackValue

    private abstract partial class StackValue
    {
        /// <summary>
        /// These are status bits set by the static helpers on their results. SetFlags replaces the
        /// whole value.
        /// </summary>
        private int flags;

        public abstract object GetValue();

        public abstract StackValue Duplicate();

        public abstract void Assign(object value);

        public void SetFlags(int value)
        {
            flags = value;
        }

        /// <summary>
        /// The default conversions use Convert, which rounds to nearest even and throws
        /// OverflowException when out of range.
        /// </summary>
        public virtual double ToDouble()
        {
            return Convert.ToDouble(GetValue());
        }

        public virtual UIntPtr AsNUInt()
        {
            return new UIntPtr(AsUInt64());
        }

        /// <summary>
        /// This delegates to AsNUInt so that overrides such as DoubleValue's pointer-size handling
        /// apply.
        /// </summary>
        public virtual UIntPtr ToUIntPtr()
        {
            return AsNUInt();
        }

        public virtual ulong AsUInt64()
        {
            return Convert.ToUInt64(GetValue());
        }

        public virtual ushort AsUInt16()
        {
            return Convert.ToUInt16(GetValue());
        }

        /// <summary>
        /// With bit 32 set, the value is tested as a float. A double beyond float range becomes
        /// infinity there and is flagged. The result carries only bit 1 or nothing.
        /// </summary>
        public static StackValue CheckFinite(StackValue value)
        {
            var flags = 0;
            if ((value.GetFlags() & 32) != 0)
            {
                var single = value.AsSingle();
                if (float.IsNaN(single) || float.IsInfinity(single))
                    flags |= 1;
            }
            else
            {
                var number = value.ToDouble();
                if (double.IsNaN(number) || double.IsInfinity(number))
                    flags |= 1;
            }

            return new Int32Value(flags);
        }

        public virtual float AsSingle()
        {
            return Convert.ToSingle(GetValue());
        }

        public virtual short AsInt16()
        {
            return Convert.ToInt16(GetValue());
        }

        public virtual int AsInt32()
        {
            return Convert.ToInt32(GetValue());
        }

        /// <summary>
        /// Null counts as assignable and sets 64, the same as an exact or assignable runtime type.
        /// </summary>
        public static StackValue CheckAssignable(StackValue value, Type type)
        {
            var flags = 0;
            var obj = value.GetValue();
            if (obj == null)
            {
                flags |= 64;
            }
            else
            {
                var actualType = obj.GetType();
                if (actualType == type || type.IsAssignableFrom(actualType))
                    flags |= 64;
            }

            return new Int32Value(flags);
        }

        /// <summary>
        /// Only overriding subclasses report a runtime type; the base throws.
        /// </summary>
        public virtual Type GetRuntimeType()
        {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// When the held object is a primitive but the field belongs to a struct, the object is
        /// treated as an address. The struct is marshalled from that pointer and the field is read
        /// from the copy. AsIntPtr throws for any primitive other than IntPtr.
        /// </summary>
        public virtual object GetFieldValue(FieldInfo field)
        {
            var obj = GetValue();
            if (obj != null && field.DeclaringType.IsValueType && obj.GetType().IsPrimitive)
                obj = Marshal.PtrToStructure(AsIntPtr(), field.DeclaringType);

            return field.GetValue(obj);
        }

        /// <summary>
        /// Only NumericValue, or a subclass that converts, supplies a numeric view.
        /// </summary>
        public virtual NumericValue ToNumeric()
        {
            throw new InvalidOperationException();
        }

        public virtual bool IsReference()
        {
            return false;
        }

        public virtual char AsChar()
        {
            return Convert.ToChar(GetValue());
        }

        public virtual long AsInt64()
        {
            return Convert.ToInt64(GetValue());
        }

        public virtual sbyte AsSByte()
        {
            return Convert.ToSByte(GetValue());
        }

        /// <summary>
        /// This succeeds only when the held object is an IntPtr; null or any other type throws.
        /// </summary>
        public virtual IntPtr AsIntPtr()
        {
            var obj = GetValue();
            var type = obj?.GetType();
            if (type == typeof(IntPtr))
                return (IntPtr)obj;

            throw new InvalidOperationException();
        }

        public virtual uint AsUInt32()
        {
            return Convert.ToUInt32(GetValue());
        }

        /// <summary>
        /// The value goes through one of three paths. A pointer-backed struct is read, changed, and
        /// marshalled back. A boxed struct has its box mutated by SetValue and is then passed to
        /// Assign so the holder keeps the change. A reference object is changed in place. SetValue
        /// must run before either write-back.
        /// </summary>
        public virtual void SetFieldValue(FieldInfo field, object value)
        {
            var obj = GetValue();
            var throughPointer = obj != null && field.DeclaringType.IsValueType && obj.GetType().IsPrimitive;
            if (throughPointer)
                obj = Marshal.PtrToStructure(AsIntPtr(), field.DeclaringType);

            field.SetValue(obj, value);
            if (throughPointer)
                Marshal.StructureToPtr(obj, AsIntPtr(), false);
            else if (obj is ValueType)
                Assign(obj);
        }

        public virtual int GetFlags()
        {
            return flags;
        }

        public virtual bool AsBoolean()
        {
            return Convert.ToBoolean(GetValue());
        }

        public virtual byte AsByte()
        {
            return Convert.ToByte(GetValue());
        }
    }

    #endregion Nested type: StackValue

    #region Nested type: Accessor

    /// <summary>
    /// Marks a NumericValue as a reference by making IsReference return true.
    /// </summary>
    private abstract class Accessor : NumericValue
    {
        protected Accessor()
        {
        }

        public override bool IsReference()
        {
            return true;
        }
    }

    #endregion Nested type: Accessor

    #region Nested type: UIntValue

    private sealed class UIntValue : StackValue
    {
        public UIntValue(uint value)
        {
            bits = value;
        }

        /// <summary>
        /// The result is an Int32Value carrying the same low 32 bits. With bit 32 set, values up to
        /// uint.MaxValue pass, and otherwise only values up to int.MaxValue pass. For example,
        /// 3000000000 gives -1294967296, flagged only without bit 32.
        /// </summary>
        public static StackValue ConvertToUInt32(StackValue value)
        {
            var number = value.AsUInt64();
            var flags = 0;
            if ((value.GetFlags() & 32) != 0)
            {
                if (number > uint.MaxValue)
                    flags |= 1;
            }
            else if (number > int.MaxValue)
            {
                flags |= 1;
            }

            StackValue result = new Int32Value((int)number);
            result.SetFlags(flags);
            return result;
        }

        /// <summary>
        /// The class derives from StackValue directly, so it converts to an Int32Value with
        /// identical bits. For example, uint.MaxValue becomes -1.
        /// </summary>
        public override NumericValue ToNumeric()
        {
            return new Int32Value(AsInt32());
        }

        public override sbyte AsSByte()
        {
            return (sbyte)bits;
        }

        /// <summary>
        /// Convert.ToUInt32 is checked, so negative or oversized input throws OverflowException.
        /// </summary>
        public override void Assign(object value)
        {
            bits = Convert.ToUInt32(value);
        }

        public override byte AsByte()
        {
            return (byte)bits;
        }

        public override uint AsUInt32()
        {
            return bits;
        }

        public override short AsInt16()
        {
            return (short)bits;
        }

        public override ushort AsUInt16()
        {
            return (ushort)bits;
        }

        public override Type GetRuntimeType()
        {
            return typeof(uint);
        }

        public override object GetValue()
        {
            return bits;
        }

        public override int AsInt32()
        {
            return (int)bits;
        }

        public override StackValue Duplicate()
        {
            return new UIntValue(bits);
        }

        private uint bits;
    }

    #endregion Nested type: UIntValue

    #region Nested type: NumericValue

    /// <summary>
    /// Numeric values are already in numeric form, so ToNumeric returns the same instance rather
    /// than a copy.
    /// </summary>
    private abstract class NumericValue : StackValue
    {
        public override NumericValue ToNumeric()
        {
            return this;
        }
    }

    #endregion Nested type: NumericValue
}
