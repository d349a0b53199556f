/*
 * Named host entry whose text form is its display name; All is empty.
 */
namespace ElvaVik.Console.Wpf;

public sealed record KnownHost(string DisplayName, string Url, string Note)
{
    public override string ToString() => DisplayName;

    public static IReadOnlyList<KnownHost> All { get; } = [];
}
