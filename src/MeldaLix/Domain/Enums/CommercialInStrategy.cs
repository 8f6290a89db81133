namespace MeldaLix.Domain.Enums;

/// <summary>Pricing strategy for Commercial in-network claims; CustomFeeSchedule is "Option 2".</summary>
public enum CommercialInStrategy
{
    CustomFeeSchedule
}
