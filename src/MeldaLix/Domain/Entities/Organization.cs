/*
 * A named organization with an active flag and an optional primary administrator user.
 */
namespace MeldaLix.Domain.Entities;

public class Organization
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public Guid? PrimaryAdministratorUserId { get; set; }
}
