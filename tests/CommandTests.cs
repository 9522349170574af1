using System.IO;
using Xunit;

namespace QuabeNix.ZALVOTOInventory.Tests
{
    public class CommandTests
    {
        [Fact]
        public void Main_IgnoresMissingAndUnknownCommandsAndEncodesTheErrorOfAFailedOne()
        {
            var folder = TestProgram.CopyTo(TestProgram.NewFolder("commands"));
            // Neither an empty command line nor an unknown command writes anything or creates
            // monitor.db, and both exit with 0.
            Assert.Equal((0, "", ""), TestProgram.Run(folder, ""));
            Assert.Equal((0, "", ""), TestProgram.Run(folder, "inventory"));
            Assert.False(File.Exists(Path.Combine(folder, "monitor.db")));

            File.WriteAllText(Path.Combine(folder, "addresses.txt"), "not XML");
            var failed = TestProgram.Run(folder, "wake addresses.txt");
            // The shell passes on only the low eight bits of the exit code, so only those are
            // compared.
            Assert.Equal(255, failed.ExitCode & 0xFF);
            Assert.StartsWith("<Error Type=\"System.Xml.XmlException\" Message=", failed.Error);
        }
    }
}
