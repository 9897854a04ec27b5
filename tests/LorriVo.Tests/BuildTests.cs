using Xunit;

namespace LorriVo.Tests
{
    public class BuildTests
    {
        [Fact]
        public void ProgramAssemblyLoads()
        {
            Assert.Equal("LorriVo.Windows", typeof(LorriVo.Windows.Constants).Assembly.GetName().Name);
        }
    }
}
