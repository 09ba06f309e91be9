using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace K3ServiceTool.Tests
{
    /// <summary>
    /// Every test runs on a machine of its own making: Mono's registry in a temporary folder (set
    /// before the first registry use, when Mono fixes its store) and a Windows-host data file.
    /// </summary>
    public abstract class MachineTest : IDisposable
    {
        protected static readonly string Root = Path.Combine(Path.GetTempPath(), "k3tests-" + Guid.NewGuid().ToString("N"));

        static MachineTest()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            Environment.SetEnvironmentVariable("HOME", Path.Combine(Root, "home"));
        }

        protected MachineTest()
        {
            Folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
        }

        protected string Folder { get; private set; }

        public virtual void Dispose() { }
    }
}
