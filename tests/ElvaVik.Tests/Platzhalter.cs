namespace ElvaVik.Tests;
public class Platzhalter { [Fact] public void Leer() { } }
