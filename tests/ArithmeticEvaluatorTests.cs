/*
 * These xUnit tests pin the evaluator to IL arithmetic rules. Plain opcodes wrap around, .ovf
 * forms throw OverflowException, and .un forms read operands as unsigned. Small operand types are
 * widened before the operation. Assert.Equal compares boxed objects, so the type of each expected
 * literal (int, long, float or double) is part of the assertion.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using Xunit;

public class ArithmeticEvaluatorTests
{
    /// <summary>
    /// xUnit creates a new test-class instance for each Fact, so every test gets its own evaluator.
    /// </summary>
    private readonly ArithmeticEvaluator evaluator = new ArithmeticEvaluator();

    /// <summary>
    /// Wraps an address as a boxed void* so pointer operands can be passed as object.
    /// </summary>
    private static unsafe object BoxPointer(long address)
    {
        return Pointer.Box((void*)address, typeof(void*));
    }

    [Fact]
    public void SubtractFollowsSubOpcodes()
    {
        Assert.Equal(-3, evaluator.Evaluate(OpCodes.Sub, 7, 10));
        // int.MinValue - 1 wraps around to int.MaxValue under plain sub.
        Assert.Equal(int.MaxValue, evaluator.Evaluate(OpCodes.Sub, int.MinValue, 1));
        Assert.Throws<OverflowException>(() => evaluator.Evaluate(OpCodes.Sub_Ovf, int.MinValue, 1));
        Assert.Throws<OverflowException>(() => evaluator.Evaluate(OpCodes.Sub_Ovf_Un, 1u, 2u));
        // 0UL - 1UL is expected as the signed long -1L, not as ulong.MaxValue.
        Assert.Equal(-1L, evaluator.Evaluate(OpCodes.Sub, 0UL, 1UL));
        Assert.Throws<OverflowException>(() => evaluator.Evaluate(OpCodes.Sub_Ovf_Un, 0UL, 1UL));
        // A long and an int operand yield a long: 5 - 3 = 2L.
        Assert.Equal(2L, evaluator.Evaluate(OpCodes.Sub, 5L, 3));
    }

    [Fact]
    public unsafe void SubtractFromPointerGivesPointer()
    {
        object result = evaluator.Evaluate(OpCodes.Sub, BoxPointer(1000), 8);
        Assert.Equal(992L, (long)Pointer.Unbox(result));
    }

    [Fact]
    public void MultiplyFollowsMulOpcodes()
    {
        // 65536 * 65536 is 2^32, which wraps to 0 in 32 bits.
        Assert.Equal(0, evaluator.Evaluate(OpCodes.Mul, 65536, 65536));
        Assert.Throws<OverflowException>(() => evaluator.Evaluate(OpCodes.Mul_Ovf, 65536, 65536));
        // Read as unsigned, -1 is 4294967295, and doubling it exceeds the 32-bit unsigned range.
        Assert.Throws<OverflowException>(() => evaluator.Evaluate(OpCodes.Mul_Ovf_Un, -1, 2));
        Assert.Equal(12L, evaluator.Evaluate(OpCodes.Mul_Ovf, 3L, 4));
        Assert.Equal(10.0, evaluator.Evaluate(OpCodes.Mul, 2.5, 4.0));
        Assert.Equal(3f, evaluator.Evaluate(OpCodes.Mul, 1.5f, 2f));
        // A pointer operand is expected to be refused for multiplication.
        Assert.Throws<InvalidOperationException>(() => evaluator.Evaluate(OpCodes.Mul, BoxPointer(1000), 2));
    }

    [Fact]
    public void DivideFollowsDivOpcodes()
    {
        Assert.Equal(-3, evaluator.Evaluate(OpCodes.Div, -7, 2));
        // Read as unsigned, -1 is 4294967295; halving it gives 2147483647, which is int.MaxValue.
        Assert.Equal(int.MaxValue, evaluator.Evaluate(OpCodes.Div_Un, -1, 2));
        Assert.Equal(long.MaxValue, evaluator.Evaluate(OpCodes.Div_Un, -1L, 2L));
        Assert.Throws<DivideByZeroException>(() => evaluator.Evaluate(OpCodes.Div, 7, 0));
        // Floating division by zero gives infinity instead of throwing.
        Assert.Equal(double.PositiveInfinity, evaluator.Evaluate(OpCodes.Div, 1.0, 0.0));
        Assert.Equal(0.75f, evaluator.Evaluate(OpCodes.Div, 1.5f, 2f));
    }

    [Fact]
    public void RemainderFollowsRemOpcodes()
    {
        Assert.Equal(-1, evaluator.Evaluate(OpCodes.Rem, -7, 3));
        // 4294967295 % 10 = 5.
        Assert.Equal(5, evaluator.Evaluate(OpCodes.Rem_Un, -1, 10));
        Assert.Equal(5L, evaluator.Evaluate(OpCodes.Rem_Un, -1L, 10L));
        // The int 5 widens to long to match 4294967296, and 5 % 2^32 = 5.
        Assert.Equal(5L, evaluator.Evaluate(OpCodes.Rem, 5, 4294967296L));
        Assert.Throws<DivideByZeroException>(() => evaluator.Evaluate(OpCodes.Rem, 7, 0));
        // rem on doubles is expected to be refused.
        Assert.Throws<InvalidOperationException>(() => evaluator.Evaluate(OpCodes.Rem, 7.0, 2.0));
    }

    [Fact]
    public void ConvertToIsCheckedConversion()
    {
        Assert.Throws<OverflowException>(() => evaluator.ConvertTo(300, typeof(byte), false));
        Assert.Equal((byte)200, evaluator.ConvertTo(200, typeof(byte), false));
        // With the unsigned flag set, -1 is read as 4294967295, which fits in uint.
        Assert.Equal(4294967295u, evaluator.ConvertTo(-1, typeof(uint), true));
        Assert.Throws<OverflowException>(() => evaluator.ConvertTo(-1, typeof(uint), false));
        Assert.Equal(5UL, evaluator.ConvertTo(5, typeof(ulong), false));
        // The int -1 is read as the 32-bit unsigned value 4294967295 before widening, so the
        // result is not ulong.MaxValue.
        Assert.Equal(4294967295UL, evaluator.ConvertTo(-1, typeof(ulong), true));
        Assert.Throws<OverflowException>(() => evaluator.ConvertTo(-1, typeof(ulong), false));
        // Read as unsigned, -1L is 2^64 - 1, which is above long.MaxValue.
        Assert.Throws<OverflowException>(() => evaluator.ConvertTo(-1L, typeof(long), true));
        // Floating values truncate toward zero: 3.9 becomes 3.
        Assert.Equal(3, evaluator.ConvertTo(3.9, typeof(int), false));
        Assert.Throws<OverflowException>(() => evaluator.ConvertTo(double.NaN, typeof(int), false));
        Assert.Throws<OverflowException>(() => evaluator.ConvertTo(-1f, typeof(byte), false));
        Assert.Equal(3L, evaluator.ConvertTo(3.5f, typeof(long), false));
        Assert.Throws<OverflowException>(() => evaluator.ConvertTo(1e30f, typeof(long), false));
        // An unsupported target type gives ArgumentException, while a string source gives
        // InvalidCastException.
        Assert.Throws<ArgumentException>(() => evaluator.ConvertTo(1, typeof(decimal), false));
        Assert.Throws<InvalidCastException>(() => evaluator.ConvertTo("1", typeof(int), false));
    }

    [Fact]
    public void SmallValuesWidenOntoTheStack()
    {
        // 200 - (-5) = 205, expected as an int.
        Assert.Equal(205, evaluator.Evaluate(OpCodes.Sub, (byte)200, (short)-5));
        Assert.Equal(65535, evaluator.Evaluate(OpCodes.Sub, (ushort)65535, (sbyte)0));
        // 'A' is 65 and true counts as 1, giving 64.
        Assert.Equal(64, evaluator.Evaluate(OpCodes.Sub, 'A', true));
        // uint.MaxValue lands on the stack as the int -1.
        Assert.Equal(-1, evaluator.Evaluate(OpCodes.Sub, uint.MaxValue, 0));
        Assert.Equal(-1L, evaluator.Evaluate(OpCodes.Sub, ulong.MaxValue, 0L));
    }

    [Fact]
    public void UnsupportedOpcodesAndOperandsAreRefused()
    {
        // add is not among the handled opcodes.
        Assert.Throws<InvalidOperationException>(() => evaluator.Evaluate(OpCodes.Add, 1, 2));
        Assert.Throws<InvalidCastException>(() => evaluator.Evaluate(OpCodes.Sub, "7", 1));
        Assert.Throws<InvalidOperationException>(() => evaluator.Evaluate(OpCodes.Sub, new object(), new int[0]));
    }
}
