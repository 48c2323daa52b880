/*
 * Lets callers stop a batch task through one shared token, and separately records, with
 * interlocked reads and writes, whether the stop should also roll back work.
 */
using System.Threading;

namespace IxdeVel.Copilot.TradosStudio
{
    public sealed class BatchTaskCancellation
    {
        private readonly CancellationTokenSource _source = new CancellationTokenSource();
        private int _rollbackRequested;

        public CancellationToken Token
        {
            get { return _source.Token; }
        }

        public bool IsCancellationRequested
        {
            get { return _source.IsCancellationRequested; }
        }

        public bool IsRollbackRequested
        {
            get { return Interlocked.CompareExchange(ref _rollbackRequested, 0, 0) == 1; }
        }

        public void Cancel(bool requestRollback)
        {
            if (requestRollback)
            {
                // Set before cancelling, so anything reacting to the token already sees the
                // rollback request; once set it is never cleared.
                Interlocked.Exchange(ref _rollbackRequested, 1);
            }
            if (!_source.IsCancellationRequested)
            {
                _source.Cancel();
            }
        }
    }
}
