namespace ElvaVik.Probe.MacHost;

/// <summary>
/// Die Bildquelle für den ganzen Bildschirmverbund unter Linux.
/// </summary>
internal interface ILinuxVerbundquelle : IDisposable
{
    /// <summary>
    /// Die Bildbereiche des Verbunds.
    /// </summary>
    IReadOnlyList<DesktopBildbereich> Bereiche { get; }

    /// <summary>
    /// Der Desktopbereich der jüngsten Lieferung.
    /// </summary>
    DesktopBildbereich Desktopbereich { get; }

    /// <summary>
    /// Liefert den jüngsten Verbund in das übergebene Bild.
    /// </summary>
    /// <param name="plan">Die Planung des Verbunds.</param>
    /// <param name="bild">Der Bildpuffer, in den geschrieben wird.</param>
    /// <returns>Die Anzahl der gelieferten Bereiche.</returns>
    int Lies(DesktopVerbund plan, byte[] bild);

    /// <summary>
    /// Ob der letzte Bildfang unter der angenommenen Geometrie gelungen ist.
    /// </summary>
    bool GeometrieGueltig { get; }
}
