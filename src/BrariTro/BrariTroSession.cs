/*
 * Keeps a sign-in session across runs. Load decrypts the saved file and restores the refresh
 * token, user id and email, but leaves the access token empty, so HasValidAccessToken stays false
 * until Apply receives a token response. Apply stores the new tokens, works out the expiry and
 * saves the file through Save. Clear wipes memory and deletes the file. Errors on read or write
 * are swallowed, so a missing or unreadable file gives an empty session.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace RvtToCAD.BrariTro
{
    // The persisted signed-in session. The refresh token + identity live DPAPI-encrypted for the
    // current Windows user; the short-lived access token is kept in memory only.
    internal sealed class BrariTroSession
    {
        private static readonly string SessionFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RvtToCAD", "braritro-session.bin");
        /// <summary>
        /// Protect and Unprotect must use the same entropy; changing it leaves older files
        /// unreadable, and Load then treats them as no session.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("RvtToCAD.BrariTro.Session.v1");

        internal string AccessToken { get; private set; } = "";
        internal string RefreshToken { get; private set; } = "";
        internal string UserId { get; private set; } = "";
        internal string Email { get; private set; } = "";

        private DateTimeOffset _accessTokenExpiresAt;

        /// <summary>
        /// The one-minute margin ends validity early; with expires_in 3600 the token counts as
        /// valid for about 59 minutes.
        /// </summary>
        internal bool HasValidAccessToken => !string.IsNullOrEmpty(AccessToken)
            && DateTimeOffset.UtcNow < _accessTokenExpiresAt.AddMinutes(-1);

        internal bool IsKnownUser => !string.IsNullOrEmpty(RefreshToken);

        internal static BrariTroSession Load()
        {
            var session = new BrariTroSession();
            try
            {
                if (!File.Exists(SessionFile)) return session;
                // Unprotect throws for another Windows user or an altered file; the catch then
                // replaces any half-filled session with a fresh one.
                var json = ProtectedData.Unprotect(File.ReadAllBytes(SessionFile), Entropy, DataProtectionScope.CurrentUser);
                var node = JsonNode.Parse(json);
                session.RefreshToken = node?["refresh_token"]?.GetValue<string>() ?? "";
                session.UserId = node?["user_id"]?.GetValue<string>() ?? "";
                session.Email = node?["email"]?.GetValue<string>() ?? "";
            }
            catch { session = new BrariTroSession(); }
            return session;
        }

        // Applies a Supabase token response (sign-in endpoint or the refresh grant).
        internal void Apply(JsonNode tokenResponse)
        {
            AccessToken = tokenResponse["access_token"]?.GetValue<string>() ?? "";
            // A response without refresh_token blanks it, so IsKnownUser becomes false once saved.
            RefreshToken = tokenResponse["refresh_token"]?.GetValue<string>() ?? "";
            var expiresIn = tokenResponse["expires_in"]?.GetValue<int>() ?? 3600;
            _accessTokenExpiresAt = DateTimeOffset.UtcNow.AddSeconds(expiresIn);
            if (tokenResponse["user"] is JsonObject user)
            {
                // Absent user fields keep their previous values rather than clearing them.
                UserId = user["id"]?.GetValue<string>() ?? UserId;
                Email = user["email"]?.GetValue<string>() ?? Email;
            }
            Save();
        }

        internal void Clear()
        {
            AccessToken = RefreshToken = UserId = Email = "";
            _accessTokenExpiresAt = default;
            try { if (File.Exists(SessionFile)) File.Delete(SessionFile); }
            catch { /* best effort */ }
        }

        private void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SessionFile)!);
                // The access token and its expiry are not saved, so a reloaded session always
                // needs a refresh first.
                var node = new JsonObject { ["refresh_token"] = RefreshToken, ["user_id"] = UserId, ["email"] = Email };
                var bytes = Encoding.UTF8.GetBytes(node.ToJsonString());
                File.WriteAllBytes(SessionFile, ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser));
            }
            catch { /* best effort */ }
        }
    }
}
