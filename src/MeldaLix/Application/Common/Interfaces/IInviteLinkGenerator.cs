namespace MeldaLix.Application.Common.Interfaces;

public interface IInviteLinkGenerator
{
    /// <summary>How long an invitation token stays valid, in hours.</summary>
    int TokenValidityHours { get; }

    /// <summary>The frontend link where an invited user sets a password with the given token.</summary>
    string GetSetPasswordLink(string token);
}
