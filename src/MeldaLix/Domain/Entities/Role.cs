namespace MeldaLix.Domain.Entities;

public class Role
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool IsActive { get; set; }
    /// <summary>Null for a global role shared by every organization.</summary>
    public Guid? OrganizationId { get; set; }
}
