#if NETFRAMEWORK
using System.Text;

namespace RvtToCAD;

/// <summary>
/// .NET 8 members the add-in calls that neither .NET Framework nor the Polyfill package has; only
/// the net48 build (the one that runs here under Mono) compiles this file.
/// </summary>
internal static class NetFrameworkPolyfills
{
    internal static string Replace(this string text, string oldValue, string? newValue, StringComparison comparison)
    {
        var sb = new StringBuilder();
        int start = 0, hit;
        while ((hit = text.IndexOf(oldValue, start, comparison)) >= 0)
        {
            sb.Append(text, start, hit - start).Append(newValue);
            start = hit + oldValue.Length;
        }

        return sb.Append(text, start, text.Length - start).ToString();
    }
}
#endif
