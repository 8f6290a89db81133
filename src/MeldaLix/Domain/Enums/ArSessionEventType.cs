namespace MeldaLix.Domain.Enums;

/// <summary>Kind of an AR analysis session event; stored as int.</summary>
public enum ArSessionEventType
{
}
