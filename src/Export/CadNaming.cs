using System.Globalization;

namespace RvtToCAD.Export;

/// <summary>
/// Builds DWG block names that stay unique per element or type and contain only letters, digits,
/// '-', '_' and '.'.
/// </summary>
internal static class CadNaming
{
    private const int MaxBlockNameLength = 200;

    /// <summary>Unique INSERT name per Revit instance (<c>RVTI_</c> + element id).</summary>
    internal static string InstanceInsertName(long elementIdValue)
    {
        var raw = "RVTI_" + elementIdValue.ToString(CultureInfo.InvariantCulture);
        return Sanitize(raw);
    }

    /// <summary>Shared BLOCK definition name (<c>RVTF_</c> + family + type + type id).</summary>
    internal static string SharedDefinitionName(string familyName, string typeName, long typeIdValue)
    {
        // Blank family or type names get a fixed word, so the name still carries the type id.
        var f = string.IsNullOrWhiteSpace(familyName) ? "Family" : familyName.Trim();
        var t = string.IsNullOrWhiteSpace(typeName) ? "Type" : typeName.Trim();
        // The type id keeps names distinct when family and type text collapse to the same
        // sanitized string.
        var raw = $"RVTF_{f}_{t}_{typeIdValue.ToString(CultureInfo.InvariantCulture)}";
        return Sanitize(raw);
    }

    private static string Sanitize(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return "RVT_EMPTY";

        // DWG table names: spaces and most punctuation become underscores.
        var sb = new System.Text.StringBuilder(raw.Length);
        foreach (var ch in raw.Trim())
        {
            if (char.IsControl(ch) || char.IsWhiteSpace(ch))
                sb.Append('_');
            else if (ch is '"' or '\'' or '<' or '>' or ',' or '/' or ':' or ';' or '?' or '=' or '*'
                         or '[' or ']' or '{' or '}' or '|' or '\\' or '`')
                sb.Append('_');
            else
                sb.Append(IsBlockChar(ch) ? ch : '_');
        }

        // Leading and trailing underscores left by replaced characters are removed; if nothing
        // remains, the fallback name is used.
        var s = sb.ToString().Trim('_');
        if (string.IsNullOrEmpty(s))
            s = "RVT_EMPTY";

        // Truncating to 200 characters keeps the trailing "_<id>", so two long names stay distinct.
        if (s.Length > MaxBlockNameLength)
        {
            var id = s[s.LastIndexOf('_')..];
            s = s[..(MaxBlockNameLength - id.Length)].TrimEnd('_') + id;
        }

        // Names starting with a digit get a letter prefix.
        if (char.IsDigit(s[0]))
            s = "X_" + s;

        return s;
    }

    private static bool IsBlockChar(char c) => char.IsLetterOrDigit(c) || c is '-' or '_' or '.';
}
