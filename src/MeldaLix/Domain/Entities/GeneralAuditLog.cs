/*
 * Holds a single identifier property and no other data.
 */
namespace MeldaLix.Domain.Entities;

public class GeneralAuditLog
{
    public Guid Id { get; set; }
}
