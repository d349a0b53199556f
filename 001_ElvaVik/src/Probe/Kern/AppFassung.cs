/*
 * Works out the app's version text. An optional package-version callback wins, with any exception
 * it throws swallowed; otherwise the assembly's informational version is used.
 */
using System.Reflection;

namespace ElvaVik.Probe.Kern
{
    public static class AppFassung
    {
        public static Func<string?>? Paketfassung { get; set; }

        public static string Lies(Assembly app)
        {
            string? paket = null;
            try
            {
                paket = Paketfassung?.Invoke();
            }
            catch (Exception)
            {
            }

            return Waehle(paket, app.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion);
        }

        public static string Waehle(string? paket, string? assembly)
        {
            foreach (string? kandidat in new[] { paket, assembly })
            {
                // Drops build metadata from the first plus sign on, so "1.4.0+abc" becomes
                // "1.4.0". Blank results fall through, and "?" is returned when neither source
                // yields text.
                string? fassung = kandidat?.Split('+')[0].Trim();
                if (!string.IsNullOrEmpty(fassung))
                {
                    return fassung;
                }
            }

            return "?";
        }
    }
}
