namespace MeldaLix.Domain.Enums;

/// <summary>What a MER skip affected.</summary>
public enum ArMerSkipImpact
{
    CptLine,
    Claim,
    Modifier,
    AddOnExclusion
}
