/*
 * Records one timestamped event of an AR analysis session. The stage, acting user, stored file and
 * JSON details are optional. The Session navigation is required and Actor is optional.
 */
using MeldaLix.Domain.Enums;

namespace MeldaLix.Domain.Entities;

/// <summary>Audit event of an AR analysis session (stage change, file upload, ...).</summary>
public class ARAnalysisSessionEvent
{
    public Guid Id { get; set; }
    public Guid ARAnalysisSessionId { get; set; }
    public ArSessionEventType EventType { get; set; }
    public string? Stage { get; set; }
    public Guid? ActorUserId { get; set; }
    public DateTimeOffset OccurredAt { get; set; }
    public string? FileName { get; set; }
    public string? FileStoragePath { get; set; }
    public ArSessionFileKind? FileKind { get; set; }
    public string? DetailsJson { get; set; }

    /// <summary>
    /// null! only silences the nullable warning; EF Core fills the navigation when it is loaded.
    /// </summary>
    public ARAnalysisSession Session { get; set; } = null!;
    public User? Actor { get; set; }
}
