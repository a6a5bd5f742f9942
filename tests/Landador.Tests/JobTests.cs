using System.IO;
using Xunit;

namespace Landador.Tests
{
    // One test a job of shared/jobs.md, each through the program as Program.Main starts it.
    public class JobTests
    {
        [Fact]
        public void Start_ShowsTheWowFolderGivenByArgument()
        {
            string wow = Sandbox.NewWow();
            string png = Path.Combine(Sandbox.NewDir("bild"), "shot.png");
            string[] texts = Sandbox.RunWindow("--test", "--wow", Path.Combine(wow, "_forever_"), "--server", "http://127.0.0.1:9", "--bild", png);
            Assert.Contains("WoW Forever:  " + wow, texts);
        }
    }
}
