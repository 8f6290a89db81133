/*
 * Grants one role view, create, update and delete flags, a visibility level and an action number
 * on one module, with an active flag.
 */
namespace MeldaLix.Domain.Entities;

public class RolePermission
{
    public Guid Id { get; set; }
    public Guid RoleId { get; set; }
    public Guid ModuleId { get; set; }
    public Module Module { get; set; } = null!;
    public bool CanView { get; set; }
    public bool CanCreate { get; set; }
    public bool CanUpdate { get; set; }
    public bool CanDelete { get; set; }
    public string VisibilityLevel { get; set; } = string.Empty;
    /// <summary>A ModuleActionEnum value stored as int.</summary>
    public int Action { get; set; }
    public bool IsActive { get; set; }
}
