/*
 * Extracts Revit element ids from entity XData. The raw reader looks only at the REVIT
 * application's records. There it prefers an integer that directly follows a short marker of 1,
 * and otherwise falls back to the first integer seen. The matching reader accepts that raw value
 * only if it is in the known set; failing that, it scans every application's records for an
 * integer or parsable string in the set.
 */
using System.Linq;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.XData;

namespace RvtToCAD.Cad;

internal static class RevitElementIdScanner
{
    private const string RevitAppName = "REVIT";
    private const short ElementIdMarker = 1;

    internal static bool HasExtendedData(Entity entity)
    {
        var xdd = entity.ExtendedData;
        return xdd != null && xdd.Any();
    }

    internal static bool HasRevitXData(Entity entity)
    {
        return TryGetRevitData(entity) != null;
    }

    /// <summary>
    /// For example, records (short 1, int 42) give 42. Records (int 7, short 0, int 9) give 7, the
    /// first integer, because no marker of 1 precedes any integer. A uint is widened to long.
    /// </summary>
    internal static long? TryGetRevitElementIdRaw(Entity entity)
    {
        var revitData = TryGetRevitData(entity);
        if (revitData == null)
            return null;

        short? marker = null;
        long? anyInt = null;

        foreach (var rec in revitData)
        {
            switch (rec.RawValue)
            {
                case short ds:
                    marker = ds;
                    break;
                case int di:
                {
                    anyInt ??= di;
                    // The marker must come immediately before the integer; any integer resets it,
                    // so a later integer needs its own marker.
                    if (marker.GetValueOrDefault() == ElementIdMarker)
                        return di;
                    marker = null;
                    break;
                }
                case long dl:
                {
                    anyInt ??= dl;
                    if (marker.GetValueOrDefault() == ElementIdMarker)
                        return dl;
                    marker = null;
                    break;
                }
                case uint du:
                {
                    anyInt ??= du;
                    if (marker.GetValueOrDefault() == ElementIdMarker)
                        return du;
                    marker = null;
                    break;
                }
            }
        }

        return anyInt;
    }

    /// <summary>
    /// The raw id is returned only if it is a known id; otherwise the first known id found in any
    /// application's records wins, and no match gives null.
    /// </summary>
    internal static long? TryGetRevitElementId(Entity entity, ISet<long> knownIds)
    {
        var raw = TryGetRevitElementIdRaw(entity);
        if (raw.HasValue && knownIds.Contains(raw.Value))
            return raw;

        foreach (var (_, xd) in entity.ExtendedData)
        {
            foreach (var rec in xd.Records)
            {
                var id = TryParseIdFromRecord(rec, knownIds);
                if (id.HasValue)
                    return id;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the records of the first application whose name equals "REVIT" case-insensitively; a
    /// null key never matches.
    /// </summary>
    private static IEnumerable<ExtendedDataRecord>? TryGetRevitData(Entity entity)
    {
        foreach (var (key, xd) in entity.ExtendedData)
        {
            if (string.Equals(key?.Name, RevitAppName, StringComparison.OrdinalIgnoreCase))
                return xd.Records;
        }

        return null;
    }

    /// <summary>
    /// Unlike the raw reader, where a short is read as a marker, a short here counts as a candidate
    /// id.
    /// </summary>
    private static long? TryParseIdFromRecord(ExtendedDataRecord rec, ISet<long> knownIds)
    {
        switch (rec.RawValue)
        {
            case string s:
                return TryParseIdString(s, knownIds);
            case int i:
                return knownIds.Contains(i) ? i : null;
            case short sh:
                return knownIds.Contains(sh) ? sh : null;
            case long l:
                return knownIds.Contains(l) ? l : null;
            case uint u:
                return knownIds.Contains(u) ? u : null;
            default:
                return null;
        }
    }

    /// <summary>
    /// Tries three forms, each of which must be a known id. First the whole trimmed string, then
    /// the text before the first underscore ("12345_Pipe" gives 12345), then tokens split on ';',
    /// space, tab or '|' ("Id|12345" gives 12345).
    /// </summary>
    private static long? TryParseIdString(string s, ISet<long> knownIds)
    {
        if (string.IsNullOrWhiteSpace(s))
            return null;

        s = s.Trim();

        if (long.TryParse(s, out var whole) && knownIds.Contains(whole))
            return whole;

        var sep = s.IndexOf('_');
        if (sep > 0
            && long.TryParse(s.AsSpan(0, sep), out var before)
            && knownIds.Contains(before))
        {
            return before;
        }

        foreach (var part in s.Split(new[] { ';', ' ', '\t', '|' }))
        {
            if (long.TryParse(part, out var n) && knownIds.Contains(n))
                return n;
        }

        return null;
    }
}
