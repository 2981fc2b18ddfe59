/// <summary>
/// Holds a version string as a compile-time constant.
/// </summary>
internal static class Itb
{
    public const string Version = "1.29.1.1";
}
