using System.Linq;
using org.symefen.lumos.Kernel.Run;
using Xunit;

namespace Kernel.Tests
{
    [Collection("Kernel")]
    public class RunTests
    {
        private readonly KernelFixture kernel;

        public RunTests(KernelFixture kernel)
        {
            this.kernel = kernel;
        }

        [Fact]
        public void KernelStartsAndListsItsMenus()
        {
            Assert.True(kernel.Started);
            Assert.Equal(ERunLevel.RUNNING, kernel.Kernel.RunLevel);
            string menu = kernel.Type("menu");
            Assert.Contains("DMX Output", menu);
            Assert.Contains("Timecode", menu);
        }
    }
}
