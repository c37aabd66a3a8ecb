/*
 * Holds the value types behind the project and floor pickers and the upload targets. Projects and
 * floors are plain records filled from service rows. BrariTroDestination has a private
 * constructor, so its two static instances are the only destinations. Each one carries its bucket,
 * publish function and tab key, and builds the storage path and publish payload for an upload.
 */
using System.Collections.Generic;
using System.Linq;

namespace RvtToCAD.BrariTro;

/// <summary>
/// One project visible to the signed-in user. <paramref name="CanUpload"/> is pure UX — real
/// access is still enforced in the publish functions. Field names match the PostgREST columns.
/// </summary>
internal sealed record BrariTroProject(
    string Id, string OrgId, string Number, string Name, string Status,
    string CompanyName, bool CanUpload)
{
    /// <summary>
    /// A blank number shows the name alone; Number "12" with Name "Tower" gives "12 · Tower".
    /// </summary>
    internal string DisplayName => string.IsNullOrWhiteSpace(Number) ? Name : Number + " · " + Name;

    /// <summary>
    /// An unknown status is shown as its raw value.
    /// </summary>
    internal string StatusLabel => Status switch
    {
        "active" => "Active",
        "on_hold" => "On hold",
        "closeout" => "Closeout",
        _ => Status,
    };
}

internal sealed record BrariTroFloor(string Id, string Name, double Level)
{
    public override string ToString() => Name;
}

/// <summary>A floor-scoped drawing category with its own storage bucket and publish function.</summary>
internal sealed class BrariTroDestination
{
    internal static readonly BrariTroDestination ShopCad = new(
        "shop-cad", "Shop Drawings CAD", "Becomes the floor's next shop drawing revision.",
        "cad", "publish_cad_drawing");
    internal static readonly BrariTroDestination Prefab = new(
        "prefab", "Prefabrication", "Becomes the floor's next prefab drawing revision.",
        "prefab", "publish_prefab_file");

    /// <summary>
    /// FromKey searches only this list, so a new destination must be added here.
    /// </summary>
    internal static readonly IReadOnlyList<BrariTroDestination> All = [ShopCad, Prefab];

    private BrariTroDestination(
        string key, string label, string description, string bucket, string publishFunction)
    {
        TabKey = key;
        Label = label;
        Description = description;
        Bucket = bucket;
        PublishFunction = publishFunction;
    }

    internal string TabKey { get; }
    internal string Label { get; }
    internal string Description { get; }
    internal string Bucket { get; }
    internal string PublishFunction { get; }

    /// <summary>
    /// An unknown or null key falls back to ShopCad instead of throwing.
    /// </summary>
    internal static BrariTroDestination FromKey(string key) =>
        All.FirstOrDefault(d => d.TabKey == key) ?? ShopCad;

    /// <summary>
    /// Reference checks work because only the two static instances exist. Project p, floor f and
    /// file x give p/f/dwg/x.dwg for Prefab and p/f/x.dwg for ShopCad.
    /// </summary>
    internal string StoragePath(string projectId, string floorId, string fileId) =>
        ReferenceEquals(this, Prefab)
            ? $"{projectId}/{floorId}/dwg/{fileId}.dwg"
            : $"{projectId}/{floorId}/{fileId}.dwg";

    internal Dictionary<string, object?> PublishPayload(
        string fileId, string projectId, string floorId, string fileName,
        long fileSize, string storagePath, string? notes)
    {
        var payload = new Dictionary<string, object?>
        {
            ["id"] = fileId,
            ["project_id"] = projectId,
            ["floor_id"] = floorId,
            ["file_name"] = fileName,
            ["file_size"] = fileSize,
            ["storage_path"] = storagePath,
            ["notes"] = notes,
        };
        // The file type goes under a different key per destination: "kind" for Prefab, "format"
        // for ShopCad.
        if (ReferenceEquals(this, Prefab))
            payload["kind"] = "dwg";
        else
            payload["format"] = "dwg";
        return payload;
    }

    public override string ToString() => Label;
}
