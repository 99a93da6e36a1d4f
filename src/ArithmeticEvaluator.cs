using System;
using System.Reflection;

public partial class ArithmeticEvaluator
{
    /// <summary>
    /// Subtracts after promoting both operands to one type code. In the UInt32 and UInt64 cases one
    /// operand is cast to ManagedPointer, so those cases return a ManagedPointer.
    /// </summary>
    private unsafe Operand Subtract(Operand left, Operand right, bool checkOverflow, bool isUnsigned)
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
                        // Only the subtraction is inside checked. With checking on, left below
                        // right throws OverflowException. Unchecked, 1u - 2u wraps to 0xFFFFFFFF
                        // and is stored as -1.
                        result = (int)(checkOverflow ? checked(leftValue - rightValue) : leftValue - rightValue);
                    }
                    else
                    {
                        int leftValue = left.ToInt32();
                        int rightValue = right.ToInt32();
                        // int.MinValue - 1 throws only when checkOverflow is set. Otherwise it
                        // wraps to int.MaxValue.
                        result = checkOverflow ? checked(leftValue - rightValue) : leftValue - rightValue;
                    }
                    return new Int32Value(result);
                }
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
                    // must really be a ManagedPointer or the cast throws.
                    ManagedPointer pointer = left.GetTypeCode() != typeCode ? (ManagedPointer)right : (ManagedPointer)left;
                    // The difference itself becomes the address. Neither operand's address is
                    // added back in.
                    IntPtr address = new IntPtr(offset);
                    // Boxing a raw pointer is why this method is unsafe. The boxed value carries
                    // the pointee type taken from the pointer operand.
                    object boxed = Pointer.Box(address.ToPointer(), pointer.GetSystemType());
                    return new ManagedPointer(boxed, pointer.GetSystemType());
                }
            case TypeCode.Int64:
                {
                    long result;
                    if (isUnsigned)
                    {
                        ulong leftValue = left.ToUInt64();
                        ulong rightValue = right.ToUInt64();
                        // The 64-bit case behaves the same way. Unchecked, 0UL - 1UL wraps to
                        // ulong.MaxValue and is stored as -1L; with checking on it throws instead.
                        result = (long)(checkOverflow ? checked(leftValue - rightValue) : leftValue - rightValue);
                    }
                    else
                    {
                        long leftValue = left.ToInt642();
                        long rightValue = right.ToInt642();
                        result = checkOverflow ? checked(leftValue - rightValue) : leftValue - rightValue;
                    }
                    return new Int64Value(result);
                }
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
                        long leftValue = left.ToInt642();
                        long rightValue = right.ToInt642();
                        offset = checkOverflow ? checked(leftValue - rightValue) : leftValue - rightValue;
                    }
                    ManagedPointer pointer = left.GetTypeCode() != typeCode ? (ManagedPointer)right : (ManagedPointer)left;
                    // new IntPtr(long) throws OverflowException in a 32-bit process when the
                    // offset does not fit.
                    IntPtr address = new IntPtr(offset);
                    object boxed = Pointer.Box(address.ToPointer(), pointer.GetSystemType());
                    return new ManagedPointer(boxed, pointer.GetSystemType());
                }
            case TypeCode.Single:
                {
                    // On the unsigned path each operand goes through Unwrap before conversion.
                    float leftValue = (isUnsigned ? left.Unwrap() : left).ToSingle();
                    float rightValue = (isUnsigned ? right.Unwrap() : right).ToSingle();
                    return new Float32Value(leftValue - rightValue);
                }
            case TypeCode.Double:
                {
                    double leftValue = (isUnsigned ? left.Unwrap() : left).ToDouble();
                    double rightValue = (isUnsigned ? right.Unwrap() : right).ToDouble();
                    return new DoubleResult(leftValue - rightValue);
                }
        }
        // Any promoted type code without a case above is rejected here.
        throw new InvalidOperationException();
    }

    private Operand Multiply(Operand left, Operand right, bool checkOverflow, bool isUnsigned)
    {
        TypeCode typeCode = PromoteTypeCode(left, right);
        // There are no UInt32 or UInt64 cases here, so pointer operands reach the throw.
        switch (typeCode)
        {
            case TypeCode.Int32:
                {
                    int result;
                    if (isUnsigned)
                    {
                        uint leftValue = left.ToUInt32();
                        uint rightValue = right.ToUInt32();
                        // Unchecked, only the low 32 bits of the product are kept, so 0x10000u *
                        // 0x10000u gives 0.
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
                        long leftValue = left.ToInt642();
                        long rightValue = right.ToInt642();
                        result = checkOverflow ? checked(leftValue * rightValue) : leftValue * rightValue;
                    }
                    return new Int64Value(result);
                }
            case TypeCode.Single:
                {
                    float leftValue = (isUnsigned ? left.Unwrap() : left).ToSingle();
                    float rightValue = (isUnsigned ? right.Unwrap() : right).ToSingle();
                    // The product is rounded to float precision before it is widened into a
                    // DoubleResult.
                    float product = leftValue * rightValue;
                    return new DoubleResult(product);
                }
            case TypeCode.Double:
                {
                    double leftValue = (isUnsigned ? left.Unwrap() : left).ToDouble();
                    double rightValue = (isUnsigned ? right.Unwrap() : right).ToDouble();
                    return new DoubleResult(leftValue * rightValue);
                }
        }
        throw new InvalidOperationException();
    }

    private Operand Divide(Operand left, Operand right, bool isUnsigned)
    {
        TypeCode typeCode = PromoteTypeCode(left, right);
        // Division takes no overflow flag. An integer divisor of zero throws
        // DivideByZeroException, while float and double division yield infinity or NaN.
        switch (typeCode)
        {
            case TypeCode.Int32:
                {
                    int result;
                    if (isUnsigned)
                    {
                        uint leftValue = left.ToUInt32();
                        uint rightValue = right.ToUInt32();
                        // The unsigned quotient is stored as an int, so 0xFFFFFFFFu / 1 gives -1.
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
                        result = (long)(leftValue / rightValue);
                    }
                    else
                    {
                        long leftValue = left.ToInt642();
                        long rightValue = right.ToInt642();
                        result = leftValue / rightValue;
                    }
                    return new Int64Value(result);
                }
            case TypeCode.Single:
                {
                    float leftValue = (isUnsigned ? left.Unwrap() : left).ToSingle();
                    float rightValue = (isUnsigned ? right.Unwrap() : right).ToSingle();
                    return new Float32Value(leftValue / rightValue);
                }
            case TypeCode.Double:
                {
                    double leftValue = (isUnsigned ? left.Unwrap() : left).ToDouble();
                    double rightValue = (isUnsigned ? right.Unwrap() : right).ToDouble();
                    return new DoubleResult(leftValue / rightValue);
                }
        }
        throw new InvalidOperationException();
    }

    private Operand Modulo(Operand left, Operand right, bool isUnsigned)
    {
        // The width comes from left alone, not from promotion, so right is read at left's width.
        // Only Int32 and Int64 are accepted.
        TypeCode typeCode = left.GetTypeCode();
        switch (typeCode)
        {
            case TypeCode.Int32:
                {
                    if (isUnsigned)
                    {
                        uint leftValue = left.ToUInt32();
                        uint rightValue = right.ToUInt32();
                        return new Int32Value((int)(leftValue % rightValue));
                    }
                    int signedLeft = left.ToInt32();
                    int signedRight = right.ToInt32();
                    // A signed remainder keeps the sign of the dividend, so -7 % 3 is -1. A zero
                    // divisor throws DivideByZeroException.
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
                    long signedLeft = left.ToInt642();
                    long signedRight = right.ToInt642();
                    return new Int64Value(signedLeft % signedRight);
                }
        }
        throw new InvalidOperationException();
    }
}
