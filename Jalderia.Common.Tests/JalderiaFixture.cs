using System;

using Jalderia.Common.Scheduler;
using Xunit;

namespace Jalderia.Common.Tests
{
    /// <summary>
    /// The scheduler is one per process and stopping it is final: the tests that use it share this fixture,
    /// which stops it when they are done.
    /// </summary>
    public class JalderiaFixture : IDisposable
    {
        public JalderiaScheduler Scheduler
        {
            get { return JalderiaScheduler.Instance; }
        }

        public void Dispose()
        {
            JalderiaScheduler.Instance.Stop();
        }
    }

    [CollectionDefinition("Jalderia")]
    public class JalderiaCollection : ICollectionFixture<JalderiaFixture>
    {
    }
}
