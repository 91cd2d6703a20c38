namespace TranscribeApp.Core.Backend;

public enum SignInProvider
{
    /// <summary>
    /// Any does not restrict the sign-in to a particular provider.
    /// </summary>
    Any,
    Google,
}

/// <summary>How close the user is to their monthly allowance.</summary>
public enum LimitStep { None, Warn, Reached }

/// <summary>Mirrors the server's usage kinds.</summary>
public static class UsageKind
{
    /// <summary>
    /// These strings must match the server's values exactly.
    /// </summary>
    public const string Live = "live";
    public const string Translate = "translate";
    public const string Batch = "batch";
}
