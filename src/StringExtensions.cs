using System;

/// <summary>
/// If string itself has a Contains(string, StringComparison) instance method, C# picks that one
/// over this extension.
/// </summary>
public static class StringExtensions
{

    /// <summary>
    /// Extension created for string as the String.Contains method doesn't allow for string comparison
    /// - used for contains native .NET methods
    /// </summary>
    public static bool Contains(this string str, string substring, StringComparison comp)
    {
        if (substring == null)
        {
            throw new ArgumentException("substring parameter substring cannot be null");
        }
        else if (!Enum.IsDefined(typeof(StringComparison), comp))
            throw new ArgumentException(
                "comp parameter is not a member of StringComparison");
        // An empty substring gives index 0 and so returns true. A null str throws here.
        return str.IndexOf(substring, comp) >= 0;
    }
}
