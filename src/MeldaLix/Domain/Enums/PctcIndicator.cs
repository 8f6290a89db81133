namespace MeldaLix.Domain.Enums;

/// <summary>PC/TC indicator of a fee schedule line.</summary>
public enum PctcIndicator
{
    Global,
    Professional,
    T
}
