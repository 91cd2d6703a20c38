namespace TranscribeApp.Core.Foundry;

/// <summary>
/// The ONE way this product talks to Azure: every Foundry HTTP request and every Speech token goes through this interface.
/// </summary>
public interface IAzureAccess
{
    /// <summary>
    /// The usage session, when given, ties the token to a billing session.
    /// </summary>
    ValueTask<string> SpeechTokenAsync(Guid? usageSession, CancellationToken ct);
    ValueTask<HttpRequestMessage> RequestAsync(FoundryCall call, HttpContent content, CancellationToken ct);
}
