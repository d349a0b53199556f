extern alias host;
using host::ElvaVik.Probe.MacHost;

namespace ElvaVik.Tests;

public class HostEingabeTests
{
    [Fact]
    public void UinputOhneGeraetWirftWasDieAufruferFangen()
    {
        // Wo es /dev/uinput gibt, legte der Test echte Geräte an.
        if (File.Exists("/dev/uinput")) return;
        var fehler = Assert.Throws<InvalidOperationException>(() => Uinput.Erzeuge());
        Assert.Contains("/dev/uinput", fehler.Message);
    }
}
