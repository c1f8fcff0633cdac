// Stand-in for Awesome.Worker.Base: a background worker that calls Elapsed() every interval from creation.
using System;
using System.Threading;
using Serilog;

namespace Awesome.Worker.Base
{
    public abstract class BaseWorker : IDisposable
    {
        private readonly Timer timer;
        private readonly TimeSpan interval;

        protected BaseWorker(string name, TimeSpan interval, bool isRun, ILogger logger)
        {
            this.interval = interval;
            Logger = logger.ForContext("Worker", name);
            if (isRun) timer = new Timer(_ => Tick(), null, interval, Timeout.InfiniteTimeSpan);
        }

        protected ILogger Logger { get; }

        public abstract void Elapsed();

        private void Tick()
        {
            try { Elapsed(); }
            finally { try { timer.Change(interval, Timeout.InfiniteTimeSpan); } catch (ObjectDisposedException) { } }
        }

        public virtual void Dispose() => timer?.Dispose();
    }
}
