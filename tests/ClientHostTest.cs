using System;
using System.IO;
using System.Threading;

using ClientHost;
using Obrotro.RedirectionManager.COM;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obrotro.RedirectionManager.Tests
{
    /// <summary>
    /// Each test runs against a fresh client stand-in serving stubs/session.xml.
    /// </summary>
    public abstract class ClientHostTest : IDisposable
    {
        protected readonly StringWriter output = new StringWriter();
        protected readonly Host host;

        protected ClientHostTest()
        {
            host = new Host(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "session.xml"), output);
        }

        public void Dispose()
        {
            host.Controller.RemoveAll();
        }

        protected static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 200 && !condition(); i++)
            {
                Thread.Sleep(50);
            }
            return condition();
        }

        /// <summary>
        /// Adds the manager as the client does and waits until it is active.
        /// </summary>
        protected T Add<T>(int session, ManagerCategory category) where T : class
        {
            host.Execute(String.Format("add {0} {1}", session, category));
            IManager manager = host.Controller.GetManager(session, category);
            Assert.True(WaitFor(manager.IsActive));
            return (T)manager;
        }
    }
}
