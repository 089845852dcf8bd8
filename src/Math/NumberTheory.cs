/*
 * Integer gcd and lcm on absolute values; Gcd returns 1 when both inputs are zero, and Lcm returns
 * 0 when either is zero.
 */
namespace SpiralGraph.Math;

public static class NumberTheory
{
    public static int Gcd(int a, int b)
    {
        a = System.Math.Abs(a);
        b = System.Math.Abs(b);
        while (b != 0)
        {
            int t = a % b;
            a = b;
            b = t;
        }

        return a == 0 ? 1 : a;
    }

    public static int Lcm(int a, int b)
    {
        a = System.Math.Abs(a);
        b = System.Math.Abs(b);
        if (a == 0 || b == 0)
            return 0;
        return a / Gcd(a, b) * b;
    }
}
