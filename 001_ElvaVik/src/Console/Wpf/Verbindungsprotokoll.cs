/*
 * Sends connection-setup log lines to App.Diagnose with the prefix "Verbindung: ", either directly
 * through Schreibe or through the ILogger in Logger, whose Log call formats the message and
 * appends the exception type and message when there is one.
 */
using Microsoft.Extensions.Logging;

namespace ElvaVik.Console.Wpf;

/// <summary>Das Protokoll des Verbindungsaufbaus; es geht an <see cref="App.Diagnose"/>.</summary>
public static class Verbindungsprotokoll
{
    /// <summary>Für den Empfänger: Meldungen ab <see cref="LogLevel.Information"/> gehen an <see cref="Schreibe"/>.</summary>
    public static ILogger Logger { get; } = new Schreiber();

    public static void Schreibe(string zeile) => App.Diagnose("Verbindung: " + zeile);

    private sealed class Schreiber : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// LogLevel.None sits above Critical, so Information through Critical are written and None
        /// never is.
        /// </summary>
        public bool IsEnabled(LogLevel stufe) => stufe is >= LogLevel.Information and < LogLevel.None;

        public void Log<TState>(LogLevel stufe, EventId ereignis, TState zustand, Exception? ausnahme,
            Func<TState, Exception?, string> formatierer)
        {
            if (!IsEnabled(stufe)) return;
            var zeile = formatierer(zustand, ausnahme);
            Schreibe(ausnahme is null ? zeile : $"{zeile}: {ausnahme.GetType().Name} {ausnahme.Message}");
        }
    }
}
