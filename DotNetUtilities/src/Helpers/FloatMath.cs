using System;

namespace DotNetUtilities.Helpers
{
    /// <summary>
    /// Float versions of the Math functions that the EIS 5 conversions use.
    /// </summary>
    public static class FloatMath
    {
        public static float Pow(float x, float y)
        {
            return (float)Math.Pow(x, y);
        }

        public static float Abs(float value)
        {
            return Math.Abs(value);
        }
    }
}
