using System.Net;
using System.Text.Json.Nodes;

namespace TranscribeApp.Core.Foundry;

/// <summary>
/// A failed call to the Foundry backend. Message is already the Portuguese string the
/// UI can show verbatim.
/// </summary>
public class FoundryException : Exception
{
    /// <summary>
    /// Message is the Portuguese text shown to the user; the status and retry flag travel alongside
    /// for callers that decide whether to try again.
    /// </summary>
    public FoundryException(
        string message,
        HttpStatusCode? status = null,
        bool retryable = false,
        Exception? inner = null) : base(message, inner)
    {
        Status = status;
        Retryable = retryable;
    }

    public HttpStatusCode? Status { get; }

    /// <summary>429 and 5xx responses are worth retrying; 4xx client errors are not.</summary>
    public bool Retryable { get; }

    /// <summary>Map a non-success HTTP response to a Portuguese, user-facing exception.</summary>
    public static FoundryException FromResponse(HttpStatusCode status, string body)
    {
        // Only 429 and status codes of 500 and above count as retryable, so 408 or other 4xx
        // responses are never retried.
        var retryable = status is HttpStatusCode.TooManyRequests
            || (int)status >= 500;

        // Auth and throttling failures get fixed wording; any other status falls back to the
        // body's error.message, then to a generic line with the numeric code.
        string friendly = ((int)status) switch
        {
            401 or 403 =>
                "Sem permissão no Azure. Entre de novo com a sua conta.",
            429 =>
                "Limite de uso do Azure atingido. Tentando de novo em instantes.",
            _ =>
                ExtractMessage(body) ?? $"O Azure respondeu {(int)status}.",
        };

        return new FoundryException(friendly, status, retryable);
    }

    /// <summary>Pull error.message out of an OpenAI-style error body, if present.</summary>
    private static string? ExtractMessage(string body)
    {
        // A body that is empty, not JSON or has a non-string message yields null here instead of
        // throwing, so the fallback text is used.
        try
        {
            var node = JsonNode.Parse(body);
            return node?["error"]?["message"]?.GetValue<string>();
        }
        catch
        {
            return null;
        }
    }
}
