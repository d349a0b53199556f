/*
 * Nine selectable host languages, numbered zero to eight with fixed values.
 */
namespace ElvaVik.Host.Windows;

public enum Hostsprachwahl
{
    Deutsch = 0,
    Englisch = 1,
    Franzoesisch = 2,
    Italienisch = 3,
    Spanisch = 4,
    Niederlaendisch = 5,
    Polnisch = 6,
    Schwedisch = 7,
    Ukrainisch = 8,
}
