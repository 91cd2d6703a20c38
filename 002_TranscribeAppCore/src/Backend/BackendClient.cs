using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Web;

namespace TranscribeApp.Core.Backend;

/// <summary>Conta no backend, com plano e saldo de uso.</summary>
public sealed record BackendAccount(string Email, string PlanId, string PlanName,
    int IncludedMinutes, int UsedMinutes, int RemainingMinutes, int RemainingSeconds,
    decimal? IncludedCredits = null, decimal? RemainingCredits = null, DateTimeOffset? RenewsAt = null,
    decimal? UsedCredits = null, int? RemainingLiveSeconds = null, int? RemainingTranslateSeconds = null,
    bool Unlimited = false, bool Subscribed = false)
{
    /// <summary>Qualquer plano além do free conta como pago.</summary>
    public bool IsPaid => PlanId != "free";
}

/// <summary>Abertura de uma sessão real de uso.</summary>
public sealed record UsageSessionInfo(Guid Id, int MaxSeconds);

/// <summary>Token efêmero do Azure Speech, com a região e a validade.</summary>
public sealed record SpeechAccess(string Token, string Region, DateTimeOffset ExpiresAt);
