namespace MeldaLix.Domain.Entities;

public class MfaAuditLog
{
    public Guid Id { get; set; }
    public Guid TargetUserId { get; set; }
    /// <summary>Null when the action was performed by the system.</summary>
    public Guid? PerformedByUserId { get; set; }
    public User? PerformedByUser { get; set; }
    public string Action { get; set; } = string.Empty;
    public string? Reason { get; set; }
    public DateTime PerformedAt { get; set; }
}
