/*
 * Evaluates CIL arithmetic opcodes and checked conversions over boxed CLR values. Evaluate and
 * ConvertTo wrap each input in an Operand subclass chosen by its runtime type and widen it to
 * stack form before dispatching. A binary operation picks one result width by taking the larger
 * System.TypeCode of its two operands. It then computes in that width with C# checked or unchecked
 * arithmetic, according to the opcode's .ovf and .un forms. The result is returned as a new
 * Operand, and Evaluate unboxes it with GetValue before returning.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;

/// <summary>
/// Evaluates CIL arithmetic (sub, mul, div, rem and their .ovf/.un forms) and checked conversions
/// (conv.ovf.*[.un]) on values as they stand on the evaluation stack.
/// </summary>
public partial class ArithmeticEvaluator
{
    /// <summary>
    /// Applies one arithmetic opcode to two values and returns the result's value. Small types are
    /// widened onto the stack first; an opcode without a case throws InvalidOperationException.
    /// </summary>
    public object Evaluate(OpCode opCode, object left, object right)
    {
        // Widening happens before dispatch, so the later promotion compares the operands' stack
        // forms rather than their raw small types. ToStackValue is the hook each subclass uses for
        // that widening.
        Operand leftOperand = CreateOperand(left).ToStackValue();
        Operand rightOperand = CreateOperand(right).ToStackValue();
        Operand result;
        // checkOverflow is true for both .ovf forms, and isUnsigned is true only for .ovf.un.
        // Sub_Ovf passes (true, false) and plain Sub passes (false, false), so isUnsigned never
        // arrives without checkOverflow.
        if (opCode == OpCodes.Sub || opCode == OpCodes.Sub_Ovf || opCode == OpCodes.Sub_Ovf_Un)
            result = Subtract(leftOperand, rightOperand, opCode != OpCodes.Sub, opCode == OpCodes.Sub_Ovf_Un);
        else if (opCode == OpCodes.Mul || opCode == OpCodes.Mul_Ovf || opCode == OpCodes.Mul_Ovf_Un)
            result = Multiply(leftOperand, rightOperand, opCode != OpCodes.Mul, opCode == OpCodes.Mul_Ovf_Un);
        else if (opCode == OpCodes.Div || opCode == OpCodes.Div_Un)
            result = Divide(leftOperand, rightOperand, opCode == OpCodes.Div_Un);
        else if (opCode == OpCodes.Rem || opCode == OpCodes.Rem_Un)
            result = Modulo(leftOperand, rightOperand, opCode == OpCodes.Rem_Un);
        else
            throw new InvalidOperationException();
        // GetValue hands back the boxed CLR value of the result, so callers never receive the
        // Operand wrapper.
        return result.GetValue();
    }

    /// <summary>
    /// Checked conversion of a value, once on the stack, to targetType, as conv.ovf.* does, or
    /// conv.ovf.*.un when isUnsigned is set.
    /// </summary>
    public object ConvertTo(object value, Type targetType, bool isUnsigned)
    {
        // The value is widened first, so the conversion starts from its stack form. Whether it
        // succeeds depends on the stack class's ConvertTo override, because the base version
        // throws InvalidCastException.
        return CreateOperand(value).ToStackValue().ConvertTo(targetType, isUnsigned);
    }

    private static unsafe Operand CreateOperand(object value)
    {
        // Type patterns are tried from top to bottom, so each concrete primitive must come before
        // the ValueType case or it would be wrapped as a StructValue. A null value matches none of
        // the type patterns and falls through to the ObjectValue fallback.
        switch (value)
        {
            case int intValue: return new Int32Value(intValue);
            case long longValue: return new Int64Value(longValue);
            case float floatValue: return new Float32Value(floatValue);
            case double doubleValue: return new DoubleValue(doubleValue);
            case short shortValue: return new Int16Value(shortValue);
            case ushort ushortValue: return new UInt16Value(ushortValue);
            case bool boolValue: return new BooleanValue(boolValue);
            case char charValue: return new CharValue(charValue);
            case byte byteValue: return new ByteValue(byteValue);
            case sbyte sbyteValue: return new SByteValue(sbyteValue);
            case uint uintValue: return new UInt32Value(uintValue);
            case ulong ulongValue: return new UInt64Value(ulongValue);
            case string text: return new StringValue(text);
            case Array array: return new ArrayValue(array);
            // System.Reflection.Pointer is the box for unmanaged pointers. Its pointee type is not
            // read here, so every boxed pointer is recorded as void*.
            case Pointer: return new PointerValue(value, typeof(void*));
            case ValueType: return new StructValue(value);
        }
        // Reference types other than string and arrays end up here, and so does null.
        return new ObjectValue(value);
    }

    /// <summary>
    /// The higher of the two type codes: int32 with int64 gives Int64, anything with double gives
    /// Double, and a pointer (UInt32 or UInt64) with an integer gives the pointer's code.
    /// </summary>
    private static TypeCode PromoteTypeCode(Operand left, Operand right)
    {
        TypeCode leftCode = left.GetTypeCode();
        TypeCode rightCode = right.GetTypeCode();
        // This relies on System.TypeCode ordering. Int32 (9) against Int64 (11) yields Int64, and
        // Single (13) against Double (14) yields Double. Equal codes return the right one, which
        // has the same value.
        return leftCode > rightCode ? leftCode : rightCode;
    }

    /// <summary>
    /// Subtracts after promoting both operands to one type code. In the UInt32 and UInt64 cases one
    /// operand is cast to PointerValue, so those cases return a PointerValue.
    /// </summary>
    private unsafe Operand Subtract(Operand left, Operand right, bool checkOverflow, bool isUnsigned)
    {
        TypeCode typeCode = PromoteTypeCode(left, right);
        switch (typeCode)
        {
            case TypeCode.Int32:
                {
                    int result;
                    // The unsigned path reads both operands as uint and casts the difference back
                    // to int. The checked block covers only the subtraction, and isUnsigned always
                    // comes with checkOverflow from Evaluate. So 1 - 2 here throws
                    // OverflowException instead of wrapping to 0xFFFFFFFF.
                    if (isUnsigned)
                    {
                        uint leftValue = left.ToUInt32();
                        uint rightValue = right.ToUInt32();
                        result = (int)(checkOverflow ? checked(leftValue - rightValue) : leftValue - rightValue);
                    }
                    else
                    {
                        int leftValue = left.ToInt32();
                        int rightValue = right.ToInt32();
                        // Checked signed subtraction throws OverflowException for int.MinValue -
                        // 1. Unchecked, the same subtraction wraps to int.MaxValue.
                        result = checkOverflow ? checked(leftValue - rightValue) : leftValue - rightValue;
                    }
                    return new Int32Value(result);
                }
            // A promoted code of UInt32 is handled as a pointer operand. The difference becomes a
            // raw address rather than a number.
            case TypeCode.UInt32:
                {
                    int offset;
                    if (isUnsigned)
                    {
                        uint leftValue = left.ToUInt32();
                        uint rightValue = right.ToUInt32();
                        offset = (int)(checkOverflow ? checked(leftValue - rightValue) : leftValue - rightValue);
                    }
                    else
                    {
                        int leftValue = left.ToInt32();
                        int rightValue = right.ToInt32();
                        offset = checkOverflow ? checked(leftValue - rightValue) : leftValue - rightValue;
                    }
                    // The pointer operand is the one whose own type code equals the promoted one.
                    // When left differs, right supplies the pointee type, so the chosen operand
                    // must really be a PointerValue or the cast throws.
                    PointerValue pointer = left.GetTypeCode() != typeCode ? (PointerValue)right : (PointerValue)left;
                    // The computed offset is used directly as the new address. It is boxed with
                    // the pointer operand's pointee type, so the result keeps that operand's
                    // pointer type.
                    IntPtr address = new IntPtr(offset);
                    object boxed = Pointer.Box(address.ToPointer(), pointer.GetSystemType());
                    return new PointerValue(boxed, pointer.GetSystemType());
                }
            // This is the same scheme as the Int32 case at 64-bit width. Unsigned bits are
            // reinterpreted through ulong and the result is cast back to long outside the checked
            // expression.
            case TypeCode.Int64:
                {
                    long result;
                    if (isUnsigned)
                    {
                        ulong leftValue = left.ToUInt64();
                        ulong rightValue = right.ToUInt64();
                        result = (long)(checkOverflow ? checked(leftValue - rightValue) : leftValue - rightValue);
                    }
                    else
                    {
                        long leftValue = left.ToInt64();
                        long rightValue = right.ToInt64();
                        result = checkOverflow ? checked(leftValue - rightValue) : leftValue - rightValue;
                    }
                    return new Int64Value(result);
                }
            // This is the 64-bit counterpart of the UInt32 pointer case: the difference becomes a
            // long address.
            case TypeCode.UInt64:
                {
                    long offset;
                    if (isUnsigned)
                    {
                        ulong leftValue = left.ToUInt64();
                        ulong rightValue = right.ToUInt64();
                        offset = (long)(checkOverflow ? checked(leftValue - rightValue) : leftValue - rightValue);
                    }
                    else
                    {
                        long leftValue = left.ToInt64();
                        long rightValue = right.ToInt64();
                        offset = checkOverflow ? checked(leftValue - rightValue) : leftValue - rightValue;
                    }
                    PointerValue pointer = left.GetTypeCode() != typeCode ? (PointerValue)right : (PointerValue)left;
                    // In a 32-bit process, new IntPtr(long) throws OverflowException when the
                    // offset does not fit in 32 bits.
                    IntPtr address = new IntPtr(offset);
                    object boxed = Pointer.Box(address.ToPointer(), pointer.GetSystemType());
                    return new PointerValue(boxed, pointer.GetSystemType());
                }
            // checkOverflow has no effect on floating-point operands. A float subtraction yields
            // infinity or NaN rather than throwing.
            case TypeCode.Single:
                {
                    // On the unsigned path each operand goes through AsUnsigned before conversion.
                    float leftValue = (isUnsigned ? left.AsUnsigned() : left).ToSingle();
                    float rightValue = (isUnsigned ? right.AsUnsigned() : right).ToSingle();
                    return new Float32Value(leftValue - rightValue);
                }
            case TypeCode.Double:
                {
                    double leftValue = (isUnsigned ? left.AsUnsigned() : left).ToDouble();
                    double rightValue = (isUnsigned ? right.AsUnsigned() : right).ToDouble();
                    return new DoubleValue(leftValue - rightValue);
                }
        }
        throw new InvalidOperationException();
    }

    /// <summary>
    /// Multiplies in the promoted width, with the same checked and unsigned handling as Subtract.
    /// There is no UInt32 or UInt64 case, so a pointer operand falls through to the final
    /// InvalidOperationException.
    /// </summary>
    private Operand Multiply(Operand left, Operand right, bool checkOverflow, bool isUnsigned)
    {
        TypeCode typeCode = PromoteTypeCode(left, right);
        switch (typeCode)
        {
            case TypeCode.Int32:
                {
                    int result;
                    if (isUnsigned)
                    {
                        uint leftValue = left.ToUInt32();
                        uint rightValue = right.ToUInt32();
                        // With checking on, unsigned 65536 * 65536 exceeds uint and throws
                        // OverflowException. Without it, the product wraps to 0.
                        result = (int)(checkOverflow ? checked(leftValue * rightValue) : leftValue * rightValue);
                    }
                    else
                    {
                        int leftValue = left.ToInt32();
                        int rightValue = right.ToInt32();
                        result = checkOverflow ? checked(leftValue * rightValue) : leftValue * rightValue;
                    }
                    return new Int32Value(result);
                }
            case TypeCode.Int64:
                {
                    long result;
                    if (isUnsigned)
                    {
                        ulong leftValue = left.ToUInt64();
                        ulong rightValue = right.ToUInt64();
                        result = (long)(checkOverflow ? checked(leftValue * rightValue) : leftValue * rightValue);
                    }
                    else
                    {
                        long leftValue = left.ToInt64();
                        long rightValue = right.ToInt64();
                        // Checked signed multiplication throws on long.MaxValue * 2. Unchecked,
                        // the product wraps to -2.
                        result = checkOverflow ? checked(leftValue * rightValue) : leftValue * rightValue;
                    }
                    return new Int64Value(result);
                }
            case TypeCode.Single:
                {
                    float leftValue = (isUnsigned ? left.AsUnsigned() : left).ToSingle();
                    float rightValue = (isUnsigned ? right.AsUnsigned() : right).ToSingle();
                    return new Float32Value(leftValue * rightValue);
                }
            case TypeCode.Double:
                {
                    double leftValue = (isUnsigned ? left.AsUnsigned() : left).ToDouble();
                    double rightValue = (isUnsigned ? right.AsUnsigned() : right).ToDouble();
                    return new DoubleValue(leftValue * rightValue);
                }
        }
        throw new InvalidOperationException();
    }

    /// <summary>
    /// Divides in the promoted width. In every integer case a zero divisor throws
    /// DivideByZeroException, and signed MinValue / -1 throws OverflowException. Float and double
    /// division by zero return infinity or NaN instead.
    /// </summary>
    private Operand Divide(Operand left, Operand right, bool isUnsigned)
    {
        TypeCode typeCode = PromoteTypeCode(left, right);
        switch (typeCode)
        {
            case TypeCode.Int32:
                {
                    int result;
                    if (isUnsigned)
                    {
                        uint leftValue = left.ToUInt32();
                        uint rightValue = right.ToUInt32();
                        // Reading the bits as unsigned changes the result. -2 / 2 becomes
                        // 0xFFFFFFFE / 2 = 0x7FFFFFFF, not -1.
                        result = (int)(leftValue / rightValue);
                    }
                    else
                    {
                        int leftValue = left.ToInt32();
                        int rightValue = right.ToInt32();
                        result = leftValue / rightValue;
                    }
                    return new Int32Value(result);
                }
            case TypeCode.Int64:
                {
                    long result;
                    if (isUnsigned)
                    {
                        ulong leftValue = left.ToUInt64();
                        ulong rightValue = right.ToUInt64();
                        // The unsigned quotient is cast back to long, so 64-bit results above
                        // long.MaxValue reappear as negative values.
                        result = (long)(leftValue / rightValue);
                    }
                    else
                    {
                        long leftValue = left.ToInt64();
                        long rightValue = right.ToInt64();
                        result = leftValue / rightValue;
                    }
                    return new Int64Value(result);
                }
            case TypeCode.Single:
                {
                    float leftValue = (isUnsigned ? left.AsUnsigned() : left).ToSingle();
                    float rightValue = (isUnsigned ? right.AsUnsigned() : right).ToSingle();
                    return new Float32Value(leftValue / rightValue);
                }
            case TypeCode.Double:
                {
                    double leftValue = (isUnsigned ? left.AsUnsigned() : left).ToDouble();
                    double rightValue = (isUnsigned ? right.AsUnsigned() : right).ToDouble();
                    return new DoubleValue(leftValue / rightValue);
                }
        }
        throw new InvalidOperationException();
    }

    /// <summary>
    /// Computes the remainder for rem and rem.un. Float and double operands reach the final throw
    /// rather than getting a floating-point remainder. Any integer zero divisor throws
    /// DivideByZeroException.
    /// </summary>
    private Operand Modulo(Operand left, Operand right, bool isUnsigned)
    {
        // Both operands are promoted to one width, as in Subtract. Only Int32 and Int64 are accepted.
        TypeCode typeCode = PromoteTypeCode(left, right);
        switch (typeCode)
        {
            case TypeCode.Int32:
                {
                    if (isUnsigned)
                    {
                        uint leftValue = left.ToUInt32();
                        uint rightValue = right.ToUInt32();
                        // -7 read as uint is 4294967289, so rem.un by 3 gives 4294967289 % 3 = 0,
                        // where signed rem gives -1.
                        return new Int32Value((int)(leftValue % rightValue));
                    }
                    int signedLeft = left.ToInt32();
                    int signedRight = right.ToInt32();
                    // The C# signed remainder takes the sign of the dividend: -7 % 3 is -1 and 7 %
                    // -3 is 1.
                    return new Int32Value(signedLeft % signedRight);
                }
            case TypeCode.Int64:
                {
                    if (isUnsigned)
                    {
                        ulong leftValue = left.ToUInt64();
                        ulong rightValue = right.ToUInt64();
                        return new Int64Value((long)(leftValue % rightValue));
                    }
                    long signedLeft = left.ToInt64();
                    long signedRight = right.ToInt64();
                    // As in the Int32 case, long.MinValue % -1 can throw OverflowException instead
                    // of returning 0.
                    return new Int64Value(signedLeft % signedRight);
                }
        }
        throw new InvalidOperationException();
    }

    /// <summary>
    /// A value as the evaluator sees it. Every conversion throws InvalidCastException unless the
    /// class overrides it.
    /// </summary>
    private abstract class Operand
    {
        /// <summary>
        /// GetSystemType feeds the default GetTypeCode, so it decides which width PromoteTypeCode
        /// chooses for the arithmetic.
        /// </summary>
        public abstract Type GetSystemType();
        public abstract Operand Clone();
        public abstract object GetValue();
        public abstract void SetValue(object value);

        /// <summary>
        /// The value as it stands on the evaluation stack, with small types widened.
        /// </summary>
        public abstract StackValue ToStackValue();

        public virtual TypeCode GetTypeCode() { return Type.GetTypeCode(GetSystemType()); }
        /// <summary>
        /// By default an operand reads the same whether viewed as signed or unsigned. The
        /// floating-point paths call this for .un forms so that a subclass can supply an unsigned
        /// view.
        /// </summary>
        public virtual Operand AsUnsigned() { return this; }
        /// <summary>
        /// HasValue is false exactly when GetValue returns null.
        /// </summary>
        public virtual bool HasValue() { return GetValue() != null; }
        /// <summary>
        /// Each typed accessor below throws unless a subclass overrides it. An arithmetic case that
        /// reaches an operand lacking the accessor therefore fails with InvalidCastException rather
        /// than producing a wrong number.
        /// </summary>
        public virtual bool ToBoolean() { throw new InvalidCastException(); }
        public virtual char ToChar() { throw new InvalidCastException(); }
        public virtual sbyte ToSByte() { throw new InvalidCastException(); }
        public virtual byte ToByte() { throw new InvalidCastException(); }
        public virtual short ToInt16() { throw new InvalidCastException(); }
        public virtual ushort ToUInt16() { throw new InvalidCastException(); }
        public virtual int ToInt32() { throw new InvalidCastException(); }
        public virtual uint ToUInt32() { throw new InvalidCastException(); }
        public virtual long ToInt64() { throw new InvalidCastException(); }
        public virtual ulong ToUInt64() { throw new InvalidCastException(); }
        public virtual float ToSingle() { throw new InvalidCastException(); }
        public virtual double ToDouble() { throw new InvalidCastException(); }
        public virtual IntPtr ToIntPtr() { throw new InvalidCastException(); }
        public virtual UIntPtr ToUIntPtr() { throw new InvalidCastException(); }
        public virtual unsafe void* ToPointer() { throw new InvalidCastException(); }
        /// <summary>
        /// With isUnsigned set, the source bits are read as unsigned before the range check, as
        /// conv.ovf.*.un does.
        /// </summary>
        public virtual object ConvertTo(Type targetType, bool isUnsigned) { throw new InvalidCastException(); }
    }

    /// <summary>
    /// A value that is already in stack form.
    /// </summary>
    private abstract class StackValue : Operand
    {
        /// <summary>
        /// Returning itself makes widening idempotent: a value already in stack form passes through
        /// unchanged, and calling ToStackValue again does not widen it a second time.
        /// </summary>
        public override StackValue ToStackValue() { return this; }
    }
}
