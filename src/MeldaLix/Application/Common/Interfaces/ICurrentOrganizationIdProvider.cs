namespace MeldaLix.Application.Common.Interfaces;

public interface ICurrentOrganizationIdProvider
{
    /// <summary>The current user's organization, else the one they are primary administrator of; null when neither.</summary>
    Task<Guid?> GetCurrentOrganizationIdAsync(CancellationToken cancellationToken = default);
}
