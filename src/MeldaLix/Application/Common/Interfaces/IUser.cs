namespace MeldaLix.Application.Common.Interfaces;

/// <summary>The signed-in user of the current request.</summary>
public interface IUser
{
    /// <summary>The user's id as text; null or empty when no user is signed in.</summary>
    string? Id { get; }
}
