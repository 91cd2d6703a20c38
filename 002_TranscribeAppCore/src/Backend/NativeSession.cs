/*
 * Keeps a signed-in session on disk, encrypted with Windows DPAPI for the current user: Save
 * creates the folder and overwrites the file, Load turns it back into a record. Claim reads one
 * string claim out of a JWT payload without checking its signature.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TranscribeApp.Core.Backend;

/// <summary>
/// A native sign-in session, kept on disk as JSON behind DPAPI for the current user.
/// </summary>
public sealed record NativeSession(string Email, string RefreshToken, string? Name, string Provider = "email")
{
    public const string EmailProvider = "email";
    public const string GoogleProvider = "google";

    public static NativeSession? Load(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            // Decryption only works for the Windows user who saved the file; any failure here or
            // in parsing falls to the catch, so a damaged file reads as no session.
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<NativeSession>(plain);
        }
        catch (Exception ex)
        {
            AppLog.Write("login e-mail: sessão salva ilegível: " + ex.Message);
            return null;
        }
    }

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(this), null, DataProtectionScope.CurrentUser));
    }

    /// <summary>Reads one claim out of a JWT's payload — enough to find a naming field (upn/email/name).</summary>
    public static string? Claim(string jwt, string name)
    {
        var parts = jwt?.Split('.');
        // A null token or one without a payload segment yields null.
        if (parts is not { Length: >= 2 }) return null;

        try
        {
            var base64 = parts[1].Replace('-', '+').Replace('_', '/');
            // JWT segments are unpadded base64url, e.g. a 22-character segment gets two '=' to
            // reach 24.
            base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
            var json = Encoding.UTF8.GetString(Convert.FromBase64String(base64));
            using var doc = JsonDocument.Parse(json);
            // Non-string claims such as numbers or arrays also yield null.
            return doc.RootElement.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
        }
        catch (Exception) { return null; }
    }
}
