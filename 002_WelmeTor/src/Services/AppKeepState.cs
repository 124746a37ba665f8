/*
 * Pairs a keep kind with an optional identity; None uses AppKeepKind.None and null.
 */
namespace WelmeTor.Services;

public readonly record struct AppKeepState(AppKeepKind Kind, string? Identity)
{
    public static readonly AppKeepState None = new(AppKeepKind.None, null);
}
