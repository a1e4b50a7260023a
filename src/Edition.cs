namespace Altenor;

/// <summary>
/// Базовый переключатель редакции.
/// </summary>
internal static class Edition
{
    public const string Name = "mdboard";

    /// <summary>
    /// Never assigned here, so it keeps the default false.
    /// </summary>
    public static readonly bool Pro;
}
