namespace MeldaLix.Domain.Enums;

/// <summary>Action granted by a role permission; stored as int in RolePermission.Action.</summary>
public enum ModuleActionEnum
{
    View
}
