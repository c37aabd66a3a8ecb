namespace RvtToCAD.BrariTro;

/// <summary>
/// Compile-time service coordinates, so no per-user setup is needed before sign-in.
/// </summary>
internal static class BrariTroConfig
{
    /// <summary>Supabase project origin; the BRARITRO_SUPABASE_URL environment variable overrides it.</summary>
    internal static readonly string SupabaseUrl = Environment.GetEnvironmentVariable("BRARITRO_SUPABASE_URL") is { Length: > 0 } url
        ? url : "https://backend.field-service.example";

    /// <summary>
    /// Publishable client key (formerly "anon"). It names the project and lets the client start
    /// an auth challenge — it grants no data access by itself; Supabase Row Security decides what
    /// the signed-in user's JWT (attached separately) may read or write.
    /// </summary>
    internal const string PublishableKey = "YOUR_SUPABASE_PUBLISHABLE_KEY";

    /// <summary>The web app's origin, for the floor-workspace links.</summary>
    internal const string WebAppUrl = "https://field.field-service.example";

    /// <summary>Deep link to a floor's CAD or Prefab workspace.</summary>
    internal static string FloorTabUrl(string projectId, string floorId, BrariTroDestination destination) =>
        $"{WebAppUrl}/projects/{projectId}/floors/{floorId}/{destination.TabKey}";

    /// <summary>
    /// Org roles allowed to publish drawings — must match the server-side publish check, or the
    /// app offers an upload button that then fails at the function boundary.
    /// </summary>
    internal static readonly string[] DrawingEditorRoles = ["admin", "project_manager", "designer"];
}
