namespace ElvaVik.Shell.Windows;

/// <summary>Das Netz, über das gemessen wird: Kennung (leer ohne Netz), ob es sparsam zu
/// behandeln ist und ob Messungen darauf erlaubt sind.</summary>
public sealed record Durchsatznetz(string Kennung, bool Sparsam, bool Erlaubt);
