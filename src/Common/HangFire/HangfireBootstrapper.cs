using Hangfire;
using Hangfire.InMemory;

namespace braneTra.Common.HangFire
{
    /// <summary>Runs one Hangfire job server on in-memory storage for the application's lifetime.</summary>
    public class HangfireBootstrapper
    {
        public static readonly HangfireBootstrapper Instance = new HangfireBootstrapper();

        private readonly object _lock = new object();
        private bool _started;
        private BackgroundJobServer _server;

        private HangfireBootstrapper()
        {
        }

        public void Start()
        {
            lock (_lock)
            {
                if (_started) return;
                _started = true;
                GlobalConfiguration.Configuration.UseStorage(new InMemoryStorage());
                _server = new BackgroundJobServer();
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                if (_server != null)
                {
                    _server.SendStop();
                    _server.Dispose();
                    _server = null;
                }
                _started = false;
            }
        }
    }
}
