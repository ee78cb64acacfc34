using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

public partial class ExceptionReplayer
{
	private sealed partial class DoubleValue : NumericValue
	{
		public override IntPtr AsIntPtr()
		{
			long raw;
			if (IntPtr.Size == 4)
			{
				raw = (int)number;
			}
			else
			{
				raw = (long)number;
			}
			return new IntPtr(raw);
		}

		public override StackValue Duplicate()
		{
			return new DoubleValue(number);
		}

		public override object GetValue()
		{
			return number;
		}

		public DoubleValue(double value)
		{
			number = value;
		}
	}

	private sealed partial class ConvertedValue : Accessor
	{
		private StackValue mirror;

		private StackValue primary;

		public ConvertedValue(StackValue primary, StackValue mirror)
		{
			this.primary = primary;
			this.mirror = mirror;
		}

		public override void Assign(object value)
		{
			primary.Assign(value);
			mirror.Assign(primary.GetValue());
		}

		public override StackValue Duplicate()
		{
			return new ConvertedValue(primary, mirror);
		}

		public override object GetValue()
		{
			return primary.GetValue();
		}

		public override Type GetRuntimeType()
		{
			return primary.GetRuntimeType();
		}
	}

	private sealed partial class MethodAccessor : NumericValue
	{
		private MethodBase method;

		public MethodAccessor(MethodBase value)
		{
			method = value;
		}

		public override StackValue Duplicate()
		{
			return new MethodAccessor(method);
		}

		public override object GetValue()
		{
			return method;
		}

		public override IntPtr AsIntPtr()
		{
			return method.MethodHandle.GetFunctionPointer();
		}

		public override void Assign(object value)
		{
			method = (MethodBase)value;
		}
	}

	private sealed class FieldAccessor : Accessor
	{
		private StackValue wrapped;

		public override StackValue Duplicate()
		{
			return new FieldAccessor(wrapped);
		}

		public override void SetFieldValue(FieldInfo field, object value)
		{
			wrapped.SetFieldValue(field, value);
		}

		public override object GetValue()
		{
			return wrapped.GetValue();
		}

		public override Type GetRuntimeType()
		{
			return wrapped.GetRuntimeType();
		}

		public override void Assign(object value)
		{
			wrapped.Assign(value);
		}

		public override object GetFieldValue(FieldInfo field)
		{
			return wrapped.GetFieldValue(field);
		}

		public FieldAccessor(StackValue value)
		{
			wrapped = value;
		}
	}

	private sealed partial class ArrayElementAccessor : Accessor
	{
		private int index;

		private Array array;

		public ArrayElementAccessor(Array array, int index)
		{
			this.array = array;
			this.index = index;
		}

		public override StackValue Duplicate()
		{
			return new ArrayElementAccessor(array, index);
		}

		public override void Assign(object value)
		{
			switch (Type.GetTypeCode(GetRuntimeType()))
			{
			case TypeCode.SByte:
				value = Convert.ToSByte(value);
				break;
			case TypeCode.Byte:
				value = Convert.ToByte(value);
				break;
			case TypeCode.Char:
				value = Convert.ToChar(value);
				break;
			case TypeCode.Int16:
				value = Convert.ToInt16(value);
				break;
			case TypeCode.UInt16:
				value = Convert.ToUInt16(value);
				break;
			case TypeCode.Int32:
				value = Convert.ToInt32(value);
				break;
			case TypeCode.UInt32:
				value = Convert.ToUInt32(value);
				break;
			case TypeCode.Int64:
				value = Convert.ToInt64(value);
				break;
			case TypeCode.UInt64:
				value = Convert.ToUInt64(value);
				break;
			}
			array.SetValue(value, index);
		}

		public override object GetValue()
		{
			return array.GetValue(index);
		}

		public override Type GetRuntimeType()
		{
			return array.GetType().GetElementType();
		}
	}

	private sealed class VolatileValue : NumericValue
	{
		private StackValue inner;

		public VolatileValue(StackValue value)
		{
			inner = value;
		}

		public override void Assign(object value)
		{
			Thread.MemoryBarrier();
			inner.Assign(value);
		}

		public override object GetFieldValue(FieldInfo field)
		{
			object result = inner.GetFieldValue(field);
			Thread.MemoryBarrier();
			return result;
		}

		public override ushort AsUInt16()
		{
			ushort result = inner.AsUInt16();
			Thread.MemoryBarrier();
			return result;
		}

		public override StackValue Duplicate()
		{
			throw new InvalidOperationException();
		}

		public override long AsInt64()
		{
			long result = inner.AsInt64();
			Thread.MemoryBarrier();
			return result;
		}

		public override int AsInt32()
		{
			int result = inner.AsInt32();
			Thread.MemoryBarrier();
			return result;
		}

		public override Type GetRuntimeType()
		{
			return inner.GetRuntimeType();
		}

		public override byte AsByte()
		{
			byte result = inner.AsByte();
			Thread.MemoryBarrier();
			return result;
		}

		public override sbyte AsSByte()
		{
			sbyte result = inner.AsSByte();
			Thread.MemoryBarrier();
			return result;
		}

		public override bool IsReference()
		{
			return inner.IsReference();
		}

		public override uint AsUInt32()
		{
			uint result = inner.AsUInt32();
			Thread.MemoryBarrier();
			return result;
		}

		public override float AsSingle()
		{
			float result = inner.AsSingle();
			Thread.MemoryBarrier();
			return result;
		}

		public override short AsInt16()
		{
			short result = inner.AsInt16();
			Thread.MemoryBarrier();
			return result;
		}

		public override void SetFieldValue(FieldInfo field, object value)
		{
			Thread.MemoryBarrier();
			inner.SetFieldValue(field, value);
		}

		public override object GetValue()
		{
			object result = inner.GetValue();
			Thread.MemoryBarrier();
			return result;
		}

		public override double ToDouble()
		{
			double result = inner.ToDouble();
			Thread.MemoryBarrier();
			return result;
		}

		public override bool AsBoolean()
		{
			bool result = inner.AsBoolean();
			Thread.MemoryBarrier();
			return result;
		}

		public override ulong AsUInt64()
		{
			ulong result = inner.AsUInt64();
			Thread.MemoryBarrier();
			return result;
		}
	}

	private sealed class ByteReader
	{
		private enum ShiftAmount : int
		{
			Shift31 = 31,
			Shift12 = 12,
			Shift29 = 29,
			Shift23 = 23,
			Shift20 = 20,
			Shift9 = 9,
			Shift10 = 10,
			Shift26 = 26,
			Shift19 = 19,
			Shift7 = 7,
			Shift30 = 30,
			Shift5 = 5,
			Shift1 = 1,
			Shift2 = 2,
			Shift3 = 3,
			Shift32 = 32,
			Shift18 = 18,
			Shift16 = 16,
			Shift28 = 28,
			Shift6 = 6,
			Shift13 = 13,
			Shift25 = 25,
			Shift17 = 17,
			Shift24 = 24,
			Shift21 = 21,
			Shift27 = 27,
			Shift4 = 4,
			Shift0 = 0,
			Shift69 = 69,
			Shift14 = 14,
			Shift22 = 22,
			Shift8 = 8,
			Shift65 = 65,
			Shift11 = 11,
			Shift15 = 15
		}

		private int position;

		private byte[] buffer;

		public ByteReader(byte[] data)
		{
			buffer = data;
		}

		public byte ReadByte()
		{
			return buffer[position++];
		}

		public uint ReadUInt32()
		{
			uint result;
			int first = buffer[position];
			if ((first & 0x80) == 0)
			{
				result = (uint)(first & 0x7F);
				position += 1;
			}
			else if ((first & 0x40) == 0)
			{
				result = (uint)((first & 0x3F) << 8) + buffer[position + 1];
				position += 2;
			}
			else
			{
				result = (uint)((first & 0x1F) << 24) + ((uint)buffer[position + 1] << 16) + ((uint)buffer[position + 2] << 8) + buffer[position + 3];
				position += 4;
			}
			return result;
		}
	}

	private sealed partial class PointerAccessor : Accessor
	{
		private Type elementType;

		private IntPtr address;

		public PointerAccessor(Type type, IntPtr pointer)
		{
			elementType = type;
			address = pointer;
		}

		public override StackValue Duplicate()
		{
			return new PointerAccessor(elementType, address);
		}

		public override void Assign(object value)
		{
			if (elementType.IsPrimitive)
			{
				value = Convert.ChangeType(value, elementType);
			}
			Marshal.StructureToPtr(value, address, false);
		}

		public override int AsInt32()
		{
			return Marshal.ReadInt32(address);
		}

		public override IntPtr AsIntPtr()
		{
			return new IntPtr(IntPtr.Size == 4 ? Marshal.ReadInt32(address) : Marshal.ReadInt64(address));
		}

		public override short AsInt16()
		{
			return Marshal.ReadInt16(address);
		}

		public override sbyte AsSByte()
		{
			return (sbyte)Marshal.ReadByte(address);
		}

		public override object GetValue()
		{
			if (elementType.IsValueType)
			{
				return Marshal.PtrToStructure(address, elementType);
			}
			switch (Type.GetTypeCode(elementType))
			{
			case TypeCode.SByte:
				return (sbyte)Marshal.ReadByte(address);
			case TypeCode.Byte:
				return Marshal.ReadByte(address);
			case TypeCode.Char:
				return (char)Marshal.ReadInt16(address);
			case TypeCode.Int16:
				return Marshal.ReadInt16(address);
			case TypeCode.UInt16:
				return (ushort)Marshal.ReadInt16(address);
			case TypeCode.Int32:
				return Marshal.ReadInt32(address);
			case TypeCode.UInt32:
				return (uint)Marshal.ReadInt32(address);
			case TypeCode.Int64:
				return Marshal.ReadInt64(address);
			case TypeCode.UInt64:
				return (ulong)Marshal.ReadInt64(address);
			case TypeCode.Single:
				return BitConverter.ToSingle(BitConverter.GetBytes(Marshal.ReadInt32(address)), 0);
			case TypeCode.Double:
				return BitConverter.ToDouble(BitConverter.GetBytes(Marshal.ReadInt64(address)), 0);
			default:
				throw new ArgumentException();
			}
		}
	}
}
