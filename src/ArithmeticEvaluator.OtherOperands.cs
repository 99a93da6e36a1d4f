/*
 * Defines the value wrappers an arithmetic evaluator uses for its operands. Each class holds one
 * value of a given kind (integers of several widths, char, bool, double, string, object, struct,
 * array, pointer) and implements the Operand or StackValue overrides for reading, writing,
 * cloning, reporting a type and narrowing to other integer widths. ToStackValue widens the small
 * integer kinds, bool and uint into an Int32Value, and ulong into an Int64Value. The narrowing To*
 * methods use plain casts, which truncate in the default unchecked context, while
 * DoubleValue.ConvertTo uses checked casts that throw on overflow. PointerValue keeps a
 * native-width integer beside the boxed pointer and sends its numeric conversions to it. The
 * MemberAccessor subclasses write through to another operand, a pair of operands or a reflected
 * field, so SetValue changes the storage underneath.
 */
using System;
using System.Reflection;

public partial class ArithmeticEvaluator
{
    private sealed partial class DoubleValue : StackValue
    {
        /// <summary>
        /// Picks the target by Type, then by TypeCode. Each checked cast drops the fraction toward
        /// zero and throws OverflowException when the result does not fit: 3.7 to Int32 gives 3,
        /// -3.7 gives -3, and 1e10 to Int32 throws. A NaN also throws under checked conversion.
        /// </summary>
        public override object ConvertTo(Type targetType, bool isUnsigned)
        {
            // Goes through long, so on a 32-bit process the IntPtr(long) constructor throws
            // OverflowException for values outside the int range, even when the long cast
            // succeeds.
            if(targetType==typeof(IntPtr))return new IntPtr(checked((long)doubleValue));
            // A negative double fails the checked ulong cast, so -1.0 throws here rather than
            // wrapping.
            if(targetType==typeof(UIntPtr))return new UIntPtr(checked((ulong)doubleValue));
            switch(Type.GetTypeCode(targetType))
            {
                // With isUnsigned the value must first fit a uint, so negatives throw even where
                // sbyte could hold them: -1.0 throws, while without isUnsigned it gives -1. 200.0
                // throws either way.
                case TypeCode.SByte:return isUnsigned?checked((sbyte)(uint)doubleValue):checked((sbyte)doubleValue);
                // Byte and the other unsigned targets ignore isUnsigned: the checked cast already
                // rejects negatives, so -1.0 throws.
                case TypeCode.Byte:return checked((byte)doubleValue);
                // Follows the SByte rule: with isUnsigned, -1.0 throws at the uint step, and
                // 40000.0 passes that step and then throws at the short step.
                case TypeCode.Int16:return isUnsigned?checked((short)(uint)doubleValue):checked((short)doubleValue);
                case TypeCode.UInt16:return checked((ushort)doubleValue);
                case TypeCode.Int32:return checked((int)doubleValue);
                case TypeCode.UInt32:return checked((uint)doubleValue);
                case TypeCode.Int64:return checked((long)doubleValue);
                case TypeCode.UInt64:return checked((ulong)doubleValue);
                // Double comes back as it is, with no range check.
                case TypeCode.Double:return doubleValue;
            }
            // Every TypeCode not listed, such as Single, Decimal, Boolean, Char or Object, ends
            // here.
            throw new ArgumentException();
        }
    }
    private sealed partial class StringValue : StackValue
    {
        /// <summary>
        /// May be null; null is kept rather than turned into a string.
        /// </summary>
        private string text;
        public StringValue(string value)
        {
            text=value;
        }
        public override Type GetSystemType()
        {
            return typeof(string);
        }
        public override TypeCode GetTypeCode()
        {
            // Reports Object rather than String, so code that switches on this TypeCode treats
            // strings as references.
            return TypeCode.Object;
        }
        public override Operand Clone()
        {
            return new StringValue(text);
        }
        public override object GetValue()
        {
            return text;
        }
        public override void SetValue(object value)
        {
            // Null stays null; anything else goes through Convert.ToString, so a boxed 5 is stored
            // as "5".
            text=value==null?null:Convert.ToString(value);
        }
        public override bool ToBoolean()
        {
            // True for any non-null text, whatever its content.
            return text!=null;
        }
        public override string ToString()
        {
            return text;
        }
    }
    private sealed partial class Int16Value : Operand
    {
        /// <summary>
        /// The stored short; every To* method below derives its result from it.
        /// </summary>
        private short int16Value;
        public Int16Value(short value)
        {
            int16Value=value;
        }
        public override Type GetSystemType()
        {
            return typeof(short);
        }
        public override Operand Clone()
        {
            return new Int16Value(int16Value);
        }
        public override object GetValue()
        {
            return int16Value;
        }
        public override void SetValue(object value)
        {
            int16Value=Convert.ToInt16(value);
        }
        public override StackValue ToStackValue()
        {
            // Widening keeps the sign: -5 becomes Int32Value(-5).
            return new Int32Value(ToInt32());
        }
        public override sbyte ToSByte()
        {
            // Keeps only the low 8 bits: 300 (0x12C) gives 44 (0x2C).
            return (sbyte)int16Value;
        }
        public override byte ToByte()
        {
            return (byte)int16Value;
        }
        public override short ToInt16()
        {
            return int16Value;
        }
        public override ushort ToUInt16()
        {
            // Keeps the bit pattern: -1 gives 65535.
            return (ushort)int16Value;
        }
        public override int ToInt32()
        {
            return int16Value;
        }
        public override uint ToUInt32()
        {
            // Sign-extends before reinterpreting: -1 gives 4294967295.
            return (uint)int16Value;
        }
    }
    private sealed class UInt16Value : Operand
    {
        /// <summary>
        /// The stored ushort; conversions to wider types zero-extend it.
        /// </summary>
        private ushort uint16Value;
        public UInt16Value(ushort value)
        {
            uint16Value=value;
        }
        public override Type GetSystemType()
        {
            return typeof(ushort);
        }
        public override Operand Clone()
        {
            return new UInt16Value(uint16Value);
        }
        public override object GetValue()
        {
            return uint16Value;
        }
        public override void SetValue(object value)
        {
            uint16Value=Convert.ToUInt16(value);
        }
        public override StackValue ToStackValue()
        {
            return new Int32Value(ToInt32());
        }
        public override sbyte ToSByte()
        {
            // Low 8 bits read as signed: 200 gives -56.
            return (sbyte)uint16Value;
        }
        public override byte ToByte()
        {
            return (byte)uint16Value;
        }
        public override short ToInt16()
        {
            // 40000 reads as -25536 (40000 - 65536).
            return (short)uint16Value;
        }
        public override ushort ToUInt16()
        {
            return uint16Value;
        }
        public override int ToInt32()
        {
            // Zero-extends, so 65535 stays 65535.
            return uint16Value;
        }
        public override uint ToUInt32()
        {
            return uint16Value;
        }
    }
    private sealed class BooleanValue : Operand
    {
        /// <summary>
        /// Seen by arithmetic only as 1 or 0, through ToInt32.
        /// </summary>
        private bool flag;
        public BooleanValue(bool value)
        {
            flag=value;
        }
        public override Type GetSystemType()
        {
            return typeof(bool);
        }
        public override Operand Clone()
        {
            return new BooleanValue(flag);
        }
        public override object GetValue()
        {
            return flag;
        }
        public override void SetValue(object value)
        {
            // Convert.ToBoolean maps any nonzero number to true and parses the strings "True" and
            // "False".
            flag=Convert.ToBoolean(value);
        }
        public override StackValue ToStackValue()
        {
            // true becomes Int32Value(1), false becomes Int32Value(0).
            return new Int32Value(ToInt32());
        }
        public override int ToInt32()
        {
            return flag?1:0;
        }
    }
    private sealed partial class CharValue : Operand
    {
        private char charValue;
        public CharValue(char value)
        {
            charValue=value;
        }
        public override Type GetSystemType()
        {
            return typeof(char);
        }
        public override Operand Clone()
        {
            return new CharValue(charValue);
        }
        public override object GetValue()
        {
            return charValue;
        }
        public override void SetValue(object value)
        {
            // Convert.ToChar takes a number as a UTF-16 code unit and needs a string of exactly
            // one character.
            charValue=Convert.ToChar(value);
        }
        public override StackValue ToStackValue()
        {
            return new Int32Value(ToInt32());
        }
        public override sbyte ToSByte()
        {
            // Keeps the low 8 bits of the code unit: code 200 gives -56.
            return (sbyte)charValue;
        }
        public override byte ToByte()
        {
            return (byte)charValue;
        }
        public override short ToInt16()
        {
            // Codes above 32767 read as negative: code 65535 gives -1.
            return (short)charValue;
        }
        public override ushort ToUInt16()
        {
            return charValue;
        }
        public override int ToInt32()
        {
            return charValue;
        }
        public override uint ToUInt32()
        {
            return charValue;
        }
    }
    private sealed class ByteValue : Operand
    {
        /// <summary>
        /// The stored byte; conversions to wider types zero-extend it.
        /// </summary>
        private byte byteValue;
        public ByteValue(byte value)
        {
            byteValue=value;
        }
        public override Type GetSystemType()
        {
            return typeof(byte);
        }
        public override Operand Clone()
        {
            return new ByteValue(byteValue);
        }
        public override object GetValue()
        {
            return byteValue;
        }
        public override void SetValue(object value)
        {
            byteValue=Convert.ToByte(value);
        }
        public override StackValue ToStackValue()
        {
            return new Int32Value(ToInt32());
        }
        public override sbyte ToSByte()
        {
            // 255 reads as -1.
            return (sbyte)byteValue;
        }
        public override byte ToByte()
        {
            return byteValue;
        }
        public override short ToInt16()
        {
            return byteValue;
        }
        public override ushort ToUInt16()
        {
            return byteValue;
        }
        public override int ToInt32()
        {
            return byteValue;
        }
        public override uint ToUInt32()
        {
            return byteValue;
        }
    }
    private sealed partial class SByteValue : Operand
    {
        /// <summary>
        /// The stored sbyte; conversions to wider types sign-extend it first.
        /// </summary>
        private sbyte sbyteValue;
        public SByteValue(sbyte value)
        {
            sbyteValue=value;
        }
        public override Type GetSystemType()
        {
            return typeof(sbyte);
        }
        public override Operand Clone()
        {
            return new SByteValue(sbyteValue);
        }
        public override object GetValue()
        {
            return sbyteValue;
        }
        public override void SetValue(object value)
        {
            sbyteValue=Convert.ToSByte(value);
        }
        public override StackValue ToStackValue()
        {
            return new Int32Value(ToInt32());
        }
        public override sbyte ToSByte()
        {
            return sbyteValue;
        }
        public override byte ToByte()
        {
            // -1 gives 255.
            return (byte)sbyteValue;
        }
        public override short ToInt16()
        {
            return sbyteValue;
        }
        public override ushort ToUInt16()
        {
            // Sign-extends, then keeps 16 bits: -1 gives 65535.
            return (ushort)sbyteValue;
        }
        public override int ToInt32()
        {
            return sbyteValue;
        }
        public override uint ToUInt32()
        {
            // -1 gives 4294967295.
            return (uint)sbyteValue;
        }
    }
    private sealed partial class UInt32Value : Operand
    {
        private uint uint32Value;
        public UInt32Value(uint value)
        {
            uint32Value=value;
        }
        public override Type GetSystemType()
        {
            return typeof(uint);
        }
        public override Operand Clone()
        {
            return new UInt32Value(uint32Value);
        }
        public override object GetValue()
        {
            return uint32Value;
        }
        public override void SetValue(object value)
        {
            uint32Value=Convert.ToUInt32(value);
        }
        public override StackValue ToStackValue()
        {
            // ToInt32 reinterprets the bits, so 4294967295 goes on the stack as Int32Value(-1)
            // with its bit pattern unchanged.
            return new Int32Value(ToInt32());
        }
        public override sbyte ToSByte()
        {
            return (sbyte)uint32Value;
        }
        public override byte ToByte()
        {
            return (byte)uint32Value;
        }
        public override short ToInt16()
        {
            return (short)uint32Value;
        }
        public override ushort ToUInt16()
        {
            return (ushort)uint32Value;
        }
        public override int ToInt32()
        {
            // Plain reinterpretation: 2147483648 gives -2147483648.
            return (int)uint32Value;
        }
        public override uint ToUInt32()
        {
            return uint32Value;
        }
    }
    private sealed partial class UInt64Value : Operand
    {
        private ulong uint64Value;
        public UInt64Value(ulong value)
        {
            uint64Value=value;
        }
        public override Type GetSystemType()
        {
            return typeof(ulong);
        }
        public override Operand Clone()
        {
            return new UInt64Value(uint64Value);
        }
        public override object GetValue()
        {
            return uint64Value;
        }
        public override void SetValue(object value)
        {
            uint64Value=Convert.ToUInt64(value);
        }
        public override StackValue ToStackValue()
        {
            // ToInt64 reinterprets the bits, so ulong.MaxValue goes on the stack as
            // Int64Value(-1).
            return new Int64Value(ToInt64());
        }
        public override sbyte ToSByte()
        {
            return (sbyte)uint64Value;
        }
        public override byte ToByte()
        {
            return (byte)uint64Value;
        }
        public override short ToInt16()
        {
            return (short)uint64Value;
        }
        public override ushort ToUInt16()
        {
            return (ushort)uint64Value;
        }
        public override int ToInt32()
        {
            // Keeps the low 32 bits: 0x100000005 gives 5.
            return (int)uint64Value;
        }
        public override uint ToUInt32()
        {
            return (uint)uint64Value;
        }
        public override long ToInt64()
        {
            return (long)uint64Value;
        }
        public override ulong ToUInt64()
        {
            return uint64Value;
        }
    }
    private sealed class ObjectValue : StackValue
    {
        /// <summary>
        /// Any object, or null.
        /// </summary>
        private object item;
        public ObjectValue(object value)
        {
            item=value;
        }
        public override Type GetSystemType()
        {
            // Always typeof(object), whatever the runtime type of item.
            return typeof(object);
        }
        public override TypeCode GetTypeCode()
        {
            return TypeCode.Object;
        }
        public override Operand Clone()
        {
            return new ObjectValue(item);
        }
        public override object GetValue()
        {
            return item;
        }
        public override void SetValue(object value)
        {
            item=value;
        }
        public override bool ToBoolean()
        {
            return item!=null;
        }
    }
    private sealed partial class PointerValue : StackValue
    {
        /// <summary>
        /// A pointer boxed as System.Reflection.Pointer, or null; the other members read it through
        /// innerValue or Pointer.Unbox.
        /// </summary>
        private object boxedValue;
        /// <summary>
        /// The type this operand reports; it is not used when converting the value.
        /// </summary>
        private Type valueType;
        public PointerValue(object value,Type type)
        {
            valueType=type;
            // SetValue also fills innerValue, so the conversions work right after construction.
            SetValue(value);
        }
        private static unsafe Operand WrapNativeValue(object value)
        {
            // Pointer.Unbox needs a value boxed as System.Reflection.Pointer; null becomes address
            // zero.
            IntPtr address=value==null?IntPtr.Zero:new IntPtr(Pointer.Unbox(value));
            // The address is held at native width as a signed integer, so on a 32-bit process
            // 0x80000000 is stored as a negative Int32Value.
            return IntPtr.Size==4?new Int32Value(address.ToInt32()):new Int64Value(address.ToInt64());
        }
        public override Type GetSystemType()
        {
            return valueType;
        }
        public override TypeCode GetTypeCode()
        {
            // Reports the unsigned code of native width, even though innerValue is signed.
            return IntPtr.Size==4?TypeCode.UInt32:TypeCode.UInt64;
        }
        public override Operand Clone()
        {
            // The copy shares the same boxed pointer, so both point at the same memory.
            return new PointerValue(boxedValue,valueType);
        }
        public override object GetValue()
        {
            return boxedValue;
        }
        public override void SetValue(object value)
        {
            boxedValue=value;
            // innerValue is rebuilt from each new value so that the numeric conversions follow the
            // current address.
            innerValue=WrapNativeValue(value);
        }
        public override bool ToBoolean()
        {
            // Tests whether a box is present, not whether the address is zero.
            return boxedValue!=null;
        }
        public override sbyte ToSByte()
        {
            return innerValue.ToSByte();
        }
        public override short ToInt16()
        {
            return innerValue.ToInt16();
        }
        public override int ToInt32()
        {
            return innerValue.ToInt32();
        }
        public override long ToInt64()
        {
            return innerValue.ToInt64();
        }
        public override byte ToByte()
        {
            return innerValue.ToByte();
        }
        public override ushort ToUInt16()
        {
            return innerValue.ToUInt16();
        }
        public override uint ToUInt32()
        {
            return innerValue.ToUInt32();
        }
        public override ulong ToUInt64()
        {
            return innerValue.ToUInt64();
        }
        public override float ToSingle()
        {
            return innerValue.ToSingle();
        }
        public override double ToDouble()
        {
            return innerValue.ToDouble();
        }
        public override IntPtr ToIntPtr()
        {
            return innerValue.ToIntPtr();
        }
        public override UIntPtr ToUIntPtr()
        {
            return innerValue.ToUIntPtr();
        }
        public override unsafe void* ToPointer()
        {
            // Unboxes the stored pointer directly rather than going through innerValue.
            return Pointer.Unbox(boxedValue);
        }
        public override object ConvertTo(Type targetType, bool isUnsigned)
        {
            // Converts the integer address with that wrapper's own rules.
            return innerValue.ConvertTo(targetType,isUnsigned);
        }
        /// <summary>
        /// The native-width integer form of the address, set in SetValue.
        /// </summary>
        private Operand innerValue;
    }
    private sealed partial class StructValue : StackValue
    {
        private object structValue;
        public StructValue(object value)
        {
            structValue=value;
        }
        public override Type GetSystemType()
        {
            // Always reports ValueType, not the struct's actual type.
            return typeof(ValueType);
        }
        public override Operand Clone()
        {
            return new StructValue(structValue);
        }
        public override object GetValue()
        {
            return structValue;
        }
        public override void SetValue(object value)
        {
            // Accepts null or any boxed value type; a reference such as a string throws
            // ArgumentException. Only SetValue checks; the constructor stores its argument as
            // given.
            if(value!=null&&!(value is ValueType))throw new ArgumentException();
            structValue=value;
        }
    }
    private sealed class ArrayValue : StackValue
    {
        private Array array;
        public ArrayValue(Array value)
        {
            array=value;
        }
        public override Type GetSystemType()
        {
            return typeof(Array);
        }
        public override Operand Clone()
        {
            // The clone shares the same array instance, so element writes through either one are
            // seen by both.
            return new ArrayValue(array);
        }
        public override object GetValue()
        {
            return array;
        }
        public override void SetValue(object value)
        {
            // Null is accepted; any other non-array throws InvalidCastException.
            array=(Array)value;
        }
        public override bool ToBoolean()
        {
            return array!=null;
        }
    }
    /// <summary>
    /// Base for operands that stand for storage elsewhere; each reports HasValue as true.
    /// </summary>
    private abstract class MemberAccessor : StackValue
    {
        public override bool HasValue()
        {
            return true;
        }
    }
    private sealed class BoxedValue : MemberAccessor
    {
        /// <summary>
        /// Not copied: Clone and this instance share the same wrapped operand.
        /// </summary>
        private Operand wrappedValue;
        public BoxedValue(Operand value)
        {
            wrappedValue=value;
        }
        public override Type GetSystemType()
        {
            return wrappedValue.GetSystemType();
        }
        public override Operand Clone()
        {
            return new BoxedValue(wrappedValue);
        }
        public override object GetValue()
        {
            return wrappedValue.GetValue();
        }
        public override void SetValue(object value)
        {
            // Writes into the wrapped operand, so every holder of that operand sees the change.
            wrappedValue.SetValue(value);
        }
        public override bool ToBoolean()
        {
            return wrappedValue!=null;
        }
    }
    private sealed partial class OperandPair : MemberAccessor
    {
        private Operand first;
        private Operand second;
        public OperandPair(Operand firstOperand,Operand secondOperand)
        {
            first=firstOperand;
            second=secondOperand;
        }
        public override Type GetSystemType()
        {
            // Type and value are read from first only; second is written to and never read here.
            return first.GetSystemType();
        }
        public override Operand Clone()
        {
            return new OperandPair(first,second);
        }
        public override object GetValue()
        {
            return first.GetValue();
        }
        public override void SetValue(object value)
        {
            // The order matters: first converts the value to its own type, then second gets that
            // converted value. With first an Int16Value and an input of 5.0, first stores 5 and
            // second receives a boxed short 5.
            first.SetValue(value);
            second.SetValue(first.GetValue());
        }
        public override bool ToBoolean()
        {
            return first!=null;
        }
    }
    private sealed partial class FieldValue : MemberAccessor
    {
        private FieldInfo fieldInfo;
        /// <summary>
        /// Null for a static field, which reflection reads and writes without an instance.
        /// </summary>
        private object target;
        public FieldValue(FieldInfo field,object instance)
        {
            fieldInfo=field;
            target=instance;
        }
        public override Operand Clone()
        {
            return new FieldValue(fieldInfo,target);
        }
        public override object GetValue()
        {
            // Reads the field's current value on every call, so changes made elsewhere show up.
            return fieldInfo.GetValue(target);
        }
        public override void SetValue(object value)
        {
            // Reflection converts nothing beyond widening, so a value of the wrong type throws
            // ArgumentException.
            fieldInfo.SetValue(target,value);
        }
        public override Type GetSystemType()
        {
            // The declared field type, not the runtime type of the value it holds.
            return fieldInfo.FieldType;
        }
    }
}
