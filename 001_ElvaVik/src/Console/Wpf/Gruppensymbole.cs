/*
 * Holds a fixed list of fourteen suggested group symbols, each paired with a label key, and lets
 * callers check whether a symbol string is one of them.
 */
namespace ElvaVik.Console.Wpf;

internal static class Gruppensymbole
{
    public readonly record struct Vorschlag(string Symbol, string Beschriftung);

    public static readonly IReadOnlyList<Vorschlag> Vorschlaege =
    [
        new Vorschlag("Sym.Gruppe", "T.Symbol.Kollegen"),
        new Vorschlag("Sym.Haus", "T.Symbol.Zuhause"),
        new Vorschlag("Sym.Familie", "T.Symbol.Familie"),
        new Vorschlag("Sym.Herz", "T.Symbol.Freunde"),
        new Vorschlag("Sym.Aktentasche", "T.Symbol.Arbeit"),
        new Vorschlag("Sym.Fabrik", "T.Symbol.Fabrik"),
        new Vorschlag("Sym.Laden", "T.Symbol.Laden"),
        new Vorschlag("Sym.Schule", "T.Symbol.Schule"),
        new Vorschlag("Sym.Flagge", "T.Symbol.Verein"),
        new Vorschlag("Sym.Werkzeuge", "T.Symbol.Werkstatt"),
        new Vorschlag("Sym.Person", "T.Symbol.Person"),
        new Vorschlag("Sym.Stern", "T.Symbol.Stern"),
        new Vorschlag("Sym.Laptop", "T.Symbol.Unterwegs"),
        new Vorschlag("Sym.Netzwerk", "T.Symbol.Server"),
    ];

    /// <summary>
    /// A null symbol yields false. The comparison is ordinal and case-sensitive, so "sym.haus" does
    /// not match the entry "Sym.Haus".
    /// </summary>
    public static bool Bekannt(string? symbol) =>
        symbol != null && Vorschlaege.Any(v => string.Equals(v.Symbol, symbol, StringComparison.Ordinal));
}
