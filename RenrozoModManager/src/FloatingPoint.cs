namespace Renrozo.ModManager;

/// <summary>float.IsFinite and double.IsFinite, which .NET Framework 4.8 lacks.</summary>
internal static class FloatingPoint
{
    /// <summary>
    /// These blocks add static members to the types, so calls read float.IsFinite(x).
    /// </summary>
    extension(float)
    {
        public static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }

    extension(double)
    {
        public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
