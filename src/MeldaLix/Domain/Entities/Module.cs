/*
 * A named module that can sit under a parent module through ParentId.
 */
namespace MeldaLix.Domain.Entities;

public class Module
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public Guid? ParentId { get; set; }
}
