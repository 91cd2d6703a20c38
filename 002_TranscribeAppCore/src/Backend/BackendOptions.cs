/*
 * Builds the backend settings from the "Backend" section of the first appsettings.json found,
 * using the record's defaults when there is no file or no section. Load may then fill in the
 * Google client secret from google-client.json.
 */
using System.Text.Json;

namespace TranscribeApp.Core.Backend;

// Load só usa o client_secret do google-client.json quando o client_id dele é o
// GoogleClientId das opções carregadas.
public sealed record BackendOptions
{
    public bool Enabled { get; init; }

    // O servidor de produção é o padrão; a seção "Backend" do appsettings.json
    // pode trocá-lo.
    public string BaseUrl { get; init; }
        = "https://backend.example";

    public string Authority { get; init; } = "https://login.example/";

    public string ClientId { get; init; } = "YOUR_CLIENT_ID";

    public string Scope { get; init; }
        = "api://YOUR_API_CLIENT_ID/access_as_user";

    /// client_id de Desktop do OAuth do Google.
    public string GoogleClientId { get; init; }
        = "YOUR_GOOGLE_CLIENT_ID.apps.googleusercontent.com";

    public string? GoogleClientSecret { get; init; }

    /// <summary>
    /// Property matching ignores case, so keys like "baseUrl" and "BaseUrl" both bind.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        PropertyNameCaseInsensitive = true,
    };

    public static BackendOptions Load(string dataRoot, string? appDir = null)
    {
        // dataRoot is searched before the app directory, so a file in the data root wins over one
        // shipped with the app.
        string[] roots = [dataRoot, appDir ?? AppContext.BaseDirectory];
        string? First(string file) => roots
            .Select(root => Path.Combine(root, file))
            .FirstOrDefault(File.Exists);

        var options = LoadSettings(First("appsettings.json"));
        // A secret already set in appsettings.json is kept, and google-client.json is not read at
        // all in that case.
        if (options.GoogleClientSecret is null &&
            GoogleClient(First("google-client.json")) is { Id: var id, Secret: var secret } &&
            id == options.GoogleClientId)
            options = options with { GoogleClientSecret = secret };

        return options;
    }

    private static BackendOptions LoadSettings(string? path)
    {
        if (path is null)
            return new BackendOptions();
        // Malformed JSON throws from here, unlike GoogleClient, which turns errors into null.
        using var doc = JsonDocument.Parse(File.ReadAllText(path), new JsonDocumentOptions
        {
            CommentHandling = JsonCommentHandling.Skip,
        });
        // Keys missing from the section keep their defaults, and a "Backend": null section also
        // gives defaults.
        return doc.RootElement.TryGetProperty("Backend", out var backend)
            ? JsonSerializer.Deserialize<BackendOptions>(backend.GetRawText(), Json) ?? new()
            : new BackendOptions();
    }

    private static (string Id, string? Secret)? GoogleClient(string? path)
    {
        if (path is null)
            return null;
        // Any failure, such as an unreadable file, bad JSON, or a missing "installed" or
        // "client_id" key, returns null, so Load leaves the options unchanged.
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var installed = doc.RootElement.GetProperty("installed");
            return (installed.GetProperty("client_id").GetString()!,
                installed.GetProperty("client_secret").GetString());
        }
        catch (Exception)
        {
            return null;
        }
    }
}
