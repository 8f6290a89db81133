namespace MeldaLix.Application.Common.Interfaces;

/// <summary>Collects MER skip diagnostics for one session and writes them as ArMerSkipLogs on flush.</summary>
public interface IArCalculationDiagnostics
{
    int PendingCount { get; }
    void BeginSession(Guid sessionId, Guid organizationId);
    void Record(ArDiagnosticEntry entry);
    Task FlushAsync(CancellationToken cancellationToken);
}
