/*
 * Holds the evaluator's numeric stack values, each class wrapping one primitive (Int32, Int64,
 * Single or Double) behind the StackValue members. Instances are mutable through SetValue, and
 * Clone returns a new object holding the same number. The To* methods use plain casts, so
 * out-of-range values wrap or truncate instead of failing. ConvertTo instead uses checked
 * conversions in most branches, which throw OverflowException when the value does not fit the
 * target type. It throws ArgumentException for target types that have no case. For integer
 * sources, the isUnsigned flag asks that the stored bits be read as an unsigned number before some
 * conversions.
 */
using System;

public partial class ArithmeticEvaluator
{
    private sealed partial class Int32Value : StackValue
    {
        /// <summary>
        /// The only state of the instance. SetValue overwrites it in place, so any holder of the
        /// same object sees the change; Clone gives an independent copy.
        /// </summary>
        private Int32 intValue;

        public Int32Value(Int32 value)
        {
            this.intValue = value;
        }

        public override Type GetSystemType() { return typeof(Int32); }
        public override TypeCode GetTypeCode() { return TypeCode.Int32; }

        /// <summary>
        /// Under the default unchecked context the cast keeps the 32-bit pattern, so -1 becomes
        /// UInt32.MaxValue.
        /// </summary>
        public override Operand AsUnsigned() { return new UInt32Value((UInt32)this.intValue); }
        public override Operand Clone() { return new Int32Value(this.intValue); }
        public override Object GetValue() { return this.intValue; }
        /// <summary>
        /// Convert.ToInt32 accepts any convertible boxed value and rounds a fractional one to the
        /// nearest even integer, so 2.5 gives 2 and 3.5 gives 4; a value outside the Int32 range
        /// throws OverflowException.
        /// </summary>
        public override void SetValue(Object value) { this.intValue = Convert.ToInt32(value); }
        public override bool ToBoolean() { return this.intValue != 0; }
        public override Char ToChar() { return (Char)this.intValue; }
        public override Byte ToByte() { return (Byte)this.intValue; }
        public override SByte ToSByte() { return (SByte)this.intValue; }
        public override Int16 ToInt16() { return (Int16)this.intValue; }
        public override Int32 ToInt32() { return this.intValue; }
        public override Int64 ToInt64() { return this.intValue; }
        public override UInt16 ToUInt16() { return (UInt16)this.intValue; }
        public override UInt32 ToUInt32() { return (UInt32)this.intValue; }
        /// <summary>
        /// The cast sign-extends, so -1 becomes UInt64.MaxValue. ToUIntPtr below goes through
        /// UInt32 first, so the same -1 becomes 4294967295 there.
        /// </summary>
        public override UInt64 ToUInt64() { return (UInt64)this.intValue; }
        /// <summary>
        /// Single has a 24-bit mantissa, so large ints can lose precision: 16777217 becomes
        /// 16777216.
        /// </summary>
        public override Single ToSingle() { return this.intValue; }
        public override Double ToDouble() { return this.intValue; }
        public override IntPtr ToIntPtr() { return new IntPtr(this.intValue); }
        public override UIntPtr ToUIntPtr() { return new UIntPtr((UInt32)this.intValue); }

        /// <summary>
        /// Picks the target by exact Type for the pointer-sized types and by TypeCode for the rest,
        /// and returns the result boxed as Object. With isUnsigned false, the signed value is
        /// converted; with it true, a UInt32 cast is placed in front of the conversion.
        /// </summary>
        public override Object ConvertTo(Type targetType, Boolean isUnsigned)
        {
            if (targetType == typeof(IntPtr))
            {
                if (IntPtr.Size == 4)
                {
                    if (isUnsigned == false)
                        return new IntPtr(this.intValue);
                    else
                        return new IntPtr(checked((Int32)(UInt32)this.intValue));
                }
                else
                {
                    if (isUnsigned == false)
                        return new IntPtr(this.intValue);
                    else
                        return new IntPtr((UInt32)this.intValue);
                }
            }
            else
                if (targetType == typeof(UIntPtr))
                {
                    if (isUnsigned == false)
                        return new UIntPtr(checked((UInt32)this.intValue));
                    else
                        return new UIntPtr((UInt32)this.intValue);
                }
                else
                {
                    TypeCode typeCode = Type.GetTypeCode(targetType);

                    switch (typeCode)
                    {
                        case TypeCode.SByte:

                            if (isUnsigned == false)
                                return checked((SByte)this.intValue);
                            else
                                return checked((SByte)(UInt32)this.intValue);

                        case TypeCode.Byte:

                            // A checked narrowing accepts only 0 to 255 here, so 255 gives 255,
                            // while 256 or -5 throws OverflowException.
                            if (isUnsigned == false)
                                return checked((Byte)this.intValue);
                            else
                                return checked((Byte)(UInt32)this.intValue);

                        case TypeCode.Int16:

                            if (isUnsigned == false)
                                return checked((Int16)this.intValue);
                            else
                                return checked((Int16)(UInt32)this.intValue);

                        case TypeCode.UInt16:

                            if (isUnsigned == false)
                                return checked((UInt16)this.intValue);
                            else
                                return checked((UInt16)(UInt32)this.intValue);

                        case TypeCode.Int32:

                            // With isUnsigned false, the value is returned unchanged, boxed as
                            // Int32.
                            if (isUnsigned == false)
                                return this.intValue;
                            else
                                return checked((Int32)(UInt32)this.intValue);

                        case TypeCode.UInt32:

                            if (isUnsigned == false)
                                return checked((UInt32)this.intValue);
                            else
                                return (UInt32)this.intValue;

                        case TypeCode.Int64:

                            // Widening to Int64 cannot overflow. On the unsigned path the bits are
                            // read as UInt32 first, so -1 gives 4294967295 rather than -1.
                            if (isUnsigned == false)
                                return (Int64)this.intValue;
                            else
                                return (Int64)(UInt32)this.intValue;

                        case TypeCode.UInt64:

                            // In the signed path any negative value throws OverflowException. The
                            // unsigned path zero-extends instead, so -1 gives 4294967295.
                            if (isUnsigned == false)
                                return checked((UInt64)this.intValue);
                            else
                                return (UInt64)(UInt32)this.intValue;

                        case TypeCode.Double:

                            // The unsigned path yields 4294967295.0 for -1, and the signed path
                            // yields -1.0.
                            if (isUnsigned == false)
                                return (Double)this.intValue;
                            else
                                return (Double)(UInt32)this.intValue;

                        // Target types with no case above end here, including Single, Char,
                        // Boolean and Decimal.
                        default:

                            throw new ArgumentException();
                    }
                }
        }
    }

    /// <summary>
    /// Same shape as Int32Value but over a 64-bit integer. Its To* methods narrow by unchecked
    /// casts, and ConvertTo applies the same signed and unsigned split over the UInt64 reading of
    /// the bits.
    /// </summary>
    private sealed class Int64Value : StackValue
    {
        private Int64 longValue;

        public Int64Value(Int64 value)
        {
            this.longValue = value;
        }

        public override Type GetSystemType() { return typeof(Int64); }
        public override TypeCode GetTypeCode() { return TypeCode.Int64; }

        /// <summary>
        /// The unchecked cast keeps all 64 bits, so -2 becomes 18446744073709551614.
        /// </summary>
        public override Operand AsUnsigned() { return new UInt64Value((UInt64)this.longValue); }
        public override Operand Clone() { return new Int64Value(this.longValue); }
        public override Object GetValue() { return this.longValue; }
        /// <summary>
        /// Convert.ToInt64 rounds fractional input to the nearest even integer and throws
        /// OverflowException outside the Int64 range.
        /// </summary>
        public override void SetValue(Object value) { this.longValue = Convert.ToInt64(value); }
        public override bool ToBoolean() { return this.longValue != 0; }
        public override Char ToChar() { return (Char)this.longValue; }
        public override Byte ToByte() { return (Byte)this.longValue; }
        public override SByte ToSByte() { return (SByte)this.longValue; }
        public override Int16 ToInt16() { return (Int16)this.longValue; }
        /// <summary>
        /// The unchecked cast keeps the low 32 bits, so 4294967297 (2^32 + 1) gives 1.
        /// </summary>
        public override Int32 ToInt32() { return (Int32)this.longValue; }
        public override Int64 ToInt64() { return this.longValue; }
        public override UInt16 ToUInt16() { return (UInt16)this.longValue; }
        public override UInt32 ToUInt32() { return (UInt32)this.longValue; }
        public override UInt64 ToUInt64() { return (UInt64)this.longValue; }
        /// <summary>
        /// Single and Double cannot hold every Int64 exactly. For example, 9007199254740993 (2^53 +
        /// 1) becomes 9007199254740992 as a Double.
        /// </summary>
        public override Single ToSingle() { return this.longValue; }
        public override Double ToDouble() { return this.longValue; }
        /// <summary>
        /// On a 32-bit process, IntPtr(long) throws OverflowException for values outside the Int32
        /// range, so the value is truncated to its low 32 bits first. This keeps the conversion
        /// unchecked, like the other To* methods.
        /// </summary>
        public override IntPtr ToIntPtr()
        {
            if (IntPtr.Size == 4)
                return new IntPtr((Int32)this.longValue);
            else
                return new IntPtr(this.longValue);
        }
        /// <summary>
        /// Same reasoning as ToIntPtr: on a 32-bit process the value is cut to 32 bits before
        /// construction, so it never reaches the UInt64 constructor with an oversized value.
        /// </summary>
        public override UIntPtr ToUIntPtr()
        {
            if (UIntPtr.Size == 4)
                return new UIntPtr((UInt32)this.longValue);
            else
                return new UIntPtr((UInt64)this.longValue);
        }

        /// <summary>
        /// Mirrors Int32Value.ConvertTo, but the unsigned reading uses UInt64. For every target
        /// except Int64, Double and the unsigned UInt64 and UIntPtr paths, the conversion is
        /// checked and throws OverflowException when the value does not fit.
        /// </summary>
        public override Object ConvertTo(Type targetType, Boolean isUnsigned)
        {
            if (targetType == typeof(IntPtr))
            {
                if (isUnsigned == false)
                    return new IntPtr(this.longValue);
                else
                    return new IntPtr(checked((Int64)(UInt64)this.longValue));
            }
            else
                if (targetType == typeof(UIntPtr))
                {
                    if (isUnsigned == false)
                        return new UIntPtr(checked((UInt64)this.longValue));
                    else
                        return new UIntPtr((UInt64)this.longValue);
                }
                else
                {
                    TypeCode typeCode = Type.GetTypeCode(targetType);

                    switch (typeCode)
                    {
                        case TypeCode.SByte:

                            if (isUnsigned == false)
                                return checked((SByte)this.longValue);
                            else
                                return checked((SByte)(UInt64)this.longValue);

                        case TypeCode.Byte:

                            if (isUnsigned == false)
                                return checked((Byte)this.longValue);
                            else
                                return checked((Byte)(UInt64)this.longValue);

                        case TypeCode.Int16:

                            if (isUnsigned == false)
                                return checked((Int16)this.longValue);
                            else
                                return checked((Int16)(UInt64)this.longValue);

                        case TypeCode.UInt16:

                            if (isUnsigned == false)
                                return checked((UInt16)this.longValue);
                            else
                                return checked((UInt16)(UInt32)this.longValue);

                        case TypeCode.Int32:

                            // 3000000000 fits Int64 but not Int32, so this checked cast throws
                            // OverflowException.
                            if (isUnsigned == false)
                                return checked((Int32)this.longValue);
                            else
                                return checked((Int32)(UInt64)this.longValue);

                        case TypeCode.UInt32:

                            if (isUnsigned == false)
                                return checked((UInt32)this.longValue);
                            else
                                return checked((UInt32)(UInt64)this.longValue);

                        case TypeCode.Int64:

                            if (isUnsigned == false)
                                return this.longValue;
                            else
                                return checked((Int64)(UInt64)this.longValue);

                        case TypeCode.UInt64:

                            // A negative value throws here, while the unsigned path below
                            // reinterprets it, so -1 gives 18446744073709551615.
                            if (isUnsigned == false)
                                return checked((UInt64)this.longValue);
                            else
                                return (UInt64)this.longValue;

                        case TypeCode.Double:

                            // The unsigned path converts the reinterpreted UInt64, so -1 becomes
                            // about 1.8446744073709552E19 instead of -1.0.
                            if (isUnsigned == false)
                                return (Double)this.longValue;
                            else
                                return (Double)(UInt64)this.longValue;

                        default:

                            throw new ArgumentException();
                    }
                }
        }
    }

    private sealed partial class Float32Value : StackValue
    {
        /// <summary>
        /// Single-precision payload, replaced in place by SetValue.
        /// </summary>
        private Single floatValue;

        public Float32Value(Single value)
        {
            this.floatValue = value;
        }

        public override Type GetSystemType() { return typeof(Single); }
        public override TypeCode GetTypeCode() { return TypeCode.Single; }

        public override Operand Clone() { return new Float32Value(this.floatValue); }
        public override Object GetValue() { return this.floatValue; }
        public override void SetValue(Object value) { this.floatValue = Convert.ToSingle(value); }
        /// <summary>
        /// Convert.ToBoolean is true for any nonzero value, and false for both 0 and -0.
        /// </summary>
        public override bool ToBoolean() { return Convert.ToBoolean(this.floatValue); }
        public override SByte ToSByte() { return (SByte)this.floatValue; }
        public override Int16 ToInt16() { return (Int16)this.floatValue; }
        /// <summary>
        /// The cast truncates toward zero, so 3.9f gives 3 and -3.9f gives -3. Being unchecked, it
        /// does not report out-of-range input the way ConvertTo does.
        /// </summary>
        public override Int32 ToInt32() { return (Int32)this.floatValue; }
        public override Int64 ToInt64() { return (Int64)this.floatValue; }
        /// <summary>
        /// The value is truncated to UInt16 first and then used as a character code, so 65.7f gives
        /// 'A'.
        /// </summary>
        public override Char ToChar() { return (Char)(UInt16)this.floatValue; }
        public override Byte ToByte() { return (Byte)this.floatValue; }
        public override UInt16 ToUInt16() { return (UInt16)this.floatValue; }
        public override UInt32 ToUInt32() { return (UInt32)this.floatValue; }
        public override UInt64 ToUInt64() { return (UInt64)this.floatValue; }
        public override Single ToSingle() { return this.floatValue; }
        public override Double ToDouble() { return this.floatValue; }
        /// <summary>
        /// Truncates through the integer type that matches the process pointer size, in the same
        /// way as ToInt32 and ToInt64.
        /// </summary>
        public override IntPtr ToIntPtr()
        {
            if (IntPtr.Size == 4)
                return new IntPtr((Int32)this.floatValue);
            else
                return new IntPtr((Int64)this.floatValue);
        }
        public override UIntPtr ToUIntPtr()
        {
            if (IntPtr.Size == 4)
                return new UIntPtr((UInt32)this.floatValue);
            else
                return new UIntPtr((UInt64)this.floatValue);
        }

        /// <summary>
        /// Every conversion here is checked, so NaN, infinities and values out of the target range
        /// throw OverflowException. The pointer-sized targets always convert through 64-bit
        /// integers, whatever isUnsigned says.
        /// </summary>
        public override Object ConvertTo(Type targetType, Boolean isUnsigned)
        {
            if (targetType == typeof(IntPtr))
            {
                return new IntPtr(checked((Int64)this.floatValue));
            }
            else
                if (targetType == typeof(UIntPtr))
                {
                    return new UIntPtr(checked((UInt64)this.floatValue));
                }
                else
                {
                    TypeCode typeCode = Type.GetTypeCode(targetType);

                    switch (typeCode)
                    {
                        case TypeCode.SByte:

                            if (isUnsigned == false)
                                return checked((SByte)this.floatValue);
                            else
                                return checked((SByte)(UInt32)this.floatValue);

                        case TypeCode.Byte:

                            // isUnsigned has no effect here. Truncation happens before the range
                            // test, so 255.9f gives 255 and 256f throws OverflowException.
                            return checked((Byte)this.floatValue);

                        case TypeCode.Int16:

                            if (isUnsigned == false)
                                return checked((Int16)this.floatValue);
                            else
                                return checked((Int16)(UInt32)this.floatValue);

                        case TypeCode.UInt16:

                            return checked((UInt16)this.floatValue);

                        case TypeCode.Int32:

                            return checked((Int32)this.floatValue);

                        case TypeCode.UInt32:

                            return checked((UInt32)this.floatValue);

                        case TypeCode.Int64:

                            return checked((Int64)this.floatValue);

                        case TypeCode.UInt64:

                            return checked((UInt64)this.floatValue);

                        // Single, Double, Char, Boolean, Decimal and other target types end here
                        // with ArgumentException.
                        default:

                            throw new ArgumentException();
                    }
                }
        }
    }

    private sealed partial class DoubleValue : StackValue
    {
        /// <summary>
        /// Double-precision payload, replaced in place by SetValue.
        /// </summary>
        private Double doubleValue;

        public DoubleValue(Double value)
        {
            this.doubleValue = value;
        }

        public override Type GetSystemType() { return typeof(Double); }
        public override TypeCode GetTypeCode() { return TypeCode.Double; }

        public override Operand Clone() { return new DoubleValue(this.doubleValue); }
        public override Object GetValue() { return this.doubleValue; }
        /// <summary>
        /// This is a direct unboxing cast, so the argument must be a boxed Double. A boxed Int32 or
        /// Single throws InvalidCastException, unlike the Convert-based SetValue of the other
        /// classes.
        /// </summary>
        public override void SetValue(Object value) { this.doubleValue = (Double)value; }
        /// <summary>
        /// As in Float32Value, any nonzero value is true, and 0 or -0 is false.
        /// </summary>
        public override bool ToBoolean() { return Convert.ToBoolean(this.doubleValue); }
        public override SByte ToSByte() { return (SByte)this.doubleValue; }
        public override Int16 ToInt16() { return (Int16)this.doubleValue; }
        public override Int32 ToInt32() { return (Int32)this.doubleValue; }
        public override Int64 ToInt64() { return (Int64)this.doubleValue; }
        public override Char ToChar() { return (Char)(UInt16)this.doubleValue; }
        public override Byte ToByte() { return (Byte)this.doubleValue; }
        public override UInt16 ToUInt16() { return (UInt16)this.doubleValue; }
        public override UInt32 ToUInt32() { return (UInt32)this.doubleValue; }
        public override UInt64 ToUInt64() { return (UInt64)this.doubleValue; }
        /// <summary>
        /// Rounds to the nearest Single. Magnitudes beyond the Single range become infinity, so
        /// 1e39 gives positive infinity.
        /// </summary>
        public override Single ToSingle() { return (Single)this.doubleValue; }
        public override Double ToDouble() { return this.doubleValue; }
        /// <summary>
        /// Truncates toward zero through the integer type that matches the process pointer size.
        /// </summary>
        public override IntPtr ToIntPtr()
        {
            if (IntPtr.Size == 4)
                return new IntPtr((Int32)this.doubleValue);
            else
                return new IntPtr((Int64)this.doubleValue);
        }

        /// <summary>
        /// IntPtr.Size and UIntPtr.Size are equal, so testing IntPtr.Size picks the same width that
        /// UIntPtr uses.
        /// </summary>
        public override UIntPtr ToUIntPtr()
        {
            if (IntPtr.Size == 4)
                return new UIntPtr((UInt32)this.doubleValue);
            else
                return new UIntPtr((UInt64)this.doubleValue);
        }
    }
}
