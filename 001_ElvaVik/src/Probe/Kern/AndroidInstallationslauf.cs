/*
 * Tracks one install session by id. Melde completes Abschluss only once, with the first
 * non-negative status reported for that id; other ids, negative statuses and later reports are
 * ignored.
 */
namespace ElvaVik.Probe.Kern
{
    public sealed class AndroidInstallationslauf
    {
        private int _sitzung;
        private readonly TaskCompletionSource<int> _ende;

        public AndroidInstallationslauf(int sitzung)
        {
            _sitzung = sitzung;
            _ende = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public Task<int> Abschluss => _ende.Task;

        public bool GehoertZu(int id) => id == _sitzung;

        public bool Melde(int id, int status) => id == _sitzung && status >= 0 && _ende.TrySetResult(status);
    }
}
