/*
 * Runs the self test into a new temp folder and expects exit code 0 and the demo picture written
 * there.
 */
using System.IO;
using Xunit;

namespace BelmeNia.Tests
{
    public class SelfTestTests
    {
        [Fact]
        public void SelfTestPassesAndWritesThePicture()
        {
            var dir = Path.Combine(Path.GetTempPath(), "belmenia-selftest-" + Path.GetRandomFileName());
            Assert.Equal(0, SelfTest.Run(dir));
            Assert.True(File.Exists(Path.Combine(dir, "screen-pen-demo.png")));
        }
    }
}
