namespace MeldaLix.Domain.Entities;

public class UserSession
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    /// <summary>Null for a session not tied to an organization; such sessions are visible under every tenant.</summary>
    public Guid? OrganizationId { get; set; }
}
