namespace MeldaLix.Domain.Enums;

/// <summary>Kind of file an AR analysis session event refers to; stored as int.</summary>
public enum ArSessionFileKind
{
}
