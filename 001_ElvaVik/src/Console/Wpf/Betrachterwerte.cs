namespace ElvaVik.Console.Wpf;

/// <summary>
/// Werte der Betrachterseite für den Empfangsbericht: gezeigte Bilder insgesamt und je Sekunde
/// seit dem vorigen Bericht.
/// </summary>
public sealed class Betrachterwerte
{
    private readonly object _schloss = new();
    private long _gezeigt, _gezeigtBeimBericht, _berichtTick = Environment.TickCount64;

    /// <summary>Die Oberfläche hat ein Bild gezeigt.</summary>
    public void BildGezeigt() => Interlocked.Increment(ref _gezeigt);

    /// <summary>JSON-Felder mit führendem Komma, zum Anhängen an den Bericht.</summary>
    public string? Felder(long jetztTick)
    {
        lock (_schloss)
        {
            var gezeigt = Interlocked.Read(ref _gezeigt);
            var ms = Math.Max(1, jetztTick - _berichtTick);
            var proSekunde = (gezeigt - _gezeigtBeimBericht) * 1000 / ms;
            _gezeigtBeimBericht = gezeigt;
            _berichtTick = jetztTick;
            return $",\"gezeigt\":{gezeigt},\"gezeigtProSekunde\":{proSekunde}";
        }
    }
}
