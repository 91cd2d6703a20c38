namespace TranscribeApp.Core.Backend;

/// <summary>
/// O retorno do fim da sessão no backend: o tempo cobrado, quanto ainda resta
/// no mês e se a sessão já estava encerrada.
/// </summary>
public sealed record SessionEnded(int BilledSeconds, int RemainingSeconds, bool AlreadyEnded);
