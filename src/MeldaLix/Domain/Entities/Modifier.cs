/*
 * A modifier code with description, type and active flag. Active ProcedurePhysician entries leave
 * MER fees unchanged.
 */
using MeldaLix.Domain.Enums;

namespace MeldaLix.Domain.Entities;

public class Modifier
{
    public Guid Id { get; set; }
    public string ModifierCode { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public ModifierType ModifierType { get; set; }
    public bool IsActive { get; set; }
}
