using MeldaLix.Domain.Enums;

namespace MeldaLix.Application.Common.Interfaces;

public interface IArSessionEventLogger
{
    /// <summary>Stages a session event in the context; the caller saves.</summary>
    Task LogAsync(
        Guid sessionId,
        ArSessionEventType eventType,
        string? stage = null,
        string? fileName = null,
        string? fileStoragePath = null,
        ArSessionFileKind? fileKind = null,
        string? detailsJson = null,
        CancellationToken cancellationToken = default);
}
