/*
 * Runs a set of opcode evaluations and checked conversions through one ArithmeticEvaluator and
 * prints each result with its runtime type, or the name of the exception it throws. Each case is
 * passed to Show as a lambda, so a throwing case is caught and reported while the cases after it
 * still run.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;

internal static class Program
{
    private static unsafe void Main()
    {
        ArithmeticEvaluator evaluator = new ArithmeticEvaluator();

        Show("sub 7, 10", () => evaluator.Evaluate(OpCodes.Sub, 7, 10));
        Show("sub.ovf.un 1u, 2u", () => evaluator.Evaluate(OpCodes.Sub_Ovf_Un, 1u, 2u));
        // Boxes the raw address 1000 as a void* so it can pass through object parameters; the
        // address is never dereferenced.
        object pointer = Pointer.Box((void*)1000, typeof(void*));
        // The result is unboxed with Pointer.Unbox and cast to long so the address prints as a
        // number; 1000 - 8 gives 992.
        Show("sub pointer 1000, 8", () => (long)Pointer.Unbox(evaluator.Evaluate(OpCodes.Sub, pointer, 8)));
        Show("mul.ovf 65536, 65536", () => evaluator.Evaluate(OpCodes.Mul_Ovf, 65536, 65536));
        Show("mul 2.5, 4.0", () => evaluator.Evaluate(OpCodes.Mul, 2.5, 4.0));
        Show("div.un -1, 2", () => evaluator.Evaluate(OpCodes.Div_Un, -1, 2));
        Show("div 7, 0", () => evaluator.Evaluate(OpCodes.Div, 7, 0));
        Show("rem -7, 3", () => evaluator.Evaluate(OpCodes.Rem, -7, 3));
        Show("sub (byte)200, (short)-5", () => evaluator.Evaluate(OpCodes.Sub, (byte)200, (short)-5));

        Show("conv.ovf.u1 300", () => evaluator.ConvertTo(300, typeof(byte), false));
        Show("conv.ovf.u4.un -1", () => evaluator.ConvertTo(-1, typeof(uint), true));
        Show("conv.ovf.i4 3.9", () => evaluator.ConvertTo(3.9, typeof(int), false));
    }

    private static void Show(string label, Func<object> call)
    {
        try
        {
            object result = call();
            // Printing the type name shows which type each result came back as, not just its
            // value.
            Console.WriteLine($"{label} = {result} ({result.GetType().Name})");
        }
        catch (Exception exception)
        {
            Console.WriteLine($"{label} throws {exception.GetType().Name}");
        }
    }
}
