using System;
using System.IO;
using Kioware;
using Microsoft.Win32;
using Xunit;

// The host's events are static: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // Each test starts with an empty registry under the host's key and the event log captured,
    // and ends with the host's shut-down so that no add-in of it still listens.
    public abstract class HostTest : IDisposable
    {
        static HostTest()
        {
            string registry = Path.Combine(Path.GetTempPath(), "kwaddins-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
        }

        protected readonly string dir = Path.Combine(Path.GetTempPath(), "kwaddins-test-" + Guid.NewGuid().ToString("N"));
        readonly StringWriter log = new StringWriter();
        readonly TextWriter stdout = Console.Out;

        protected HostTest()
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\KioWare", false);
            Directory.CreateDirectory(dir);
            Console.SetOut(log);
        }

        protected string Log { get { return log.ToString().Replace("\r\n", "\n"); } }

        protected static RegistryKey Key(string path)
        {
            return Registry.LocalMachine.CreateSubKey((@"Software\KioWare\" + path).TrimEnd('\\'));
        }

        public void Dispose()
        {
            Events.Shutdown();
            Console.SetOut(stdout);
            Directory.Delete(dir, true);
        }
    }
}
