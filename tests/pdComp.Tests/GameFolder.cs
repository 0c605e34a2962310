using System;
using System.IO;
using Xunit;

// The plug-in reads and writes its files relative to the game folder (the working directory),
// so the tests run one at a time, each in a fresh folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace pdComp.Tests
{
    /// <summary>A fresh game folder made the working directory for one test.</summary>
    internal sealed class GameFolder : IDisposable
    {
        private readonly string _previous = Environment.CurrentDirectory;

        public string Root { get; } = Path.Combine(Path.GetTempPath(), "pdComp.Tests." + Guid.NewGuid().ToString("N"));

        public GameFolder()
        {
            Directory.CreateDirectory(DataDir);
            Environment.CurrentDirectory = Root;
        }

        public string DataDir => Path.Combine(Root, "Plugins", "LSPDFR", "pdComp", "data");

        public void WriteData(string name, string text) => File.WriteAllText(Path.Combine(DataDir, name), text);

        public void Dispose()
        {
            Environment.CurrentDirectory = _previous;
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
