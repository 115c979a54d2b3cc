namespace LanmeFen.CryoRadio;

/// <summary>
/// Supplies, for the net48 build, the two members that Polyfill does not: nint.Zero and
/// string.Replace with a StringComparison. The code passes only Ordinal, which is what the
/// two-argument Replace does.
/// </summary>
internal static class CompatibilityExtensions
{
    extension(nint)
    {
        public static nint Zero => 0;
    }

    extension(string value)
    {
        public string Replace(string oldValue, string newValue, StringComparison comparison) =>
            value.Replace(oldValue, newValue);
    }
}
