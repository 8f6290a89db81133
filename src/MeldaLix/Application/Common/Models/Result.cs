namespace MeldaLix.Application.Common.Models;

/// <summary>Outcome of an identity operation.</summary>
public class Result
{
    public static Result Success() => new();
}
