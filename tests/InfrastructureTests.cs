using Xunit;

namespace SYNORA.Tests
{
    public class InfrastructureTests
    {
        [Fact]
        public void DatabaseVersionIsRead()
        {
            Assert.Matches(@"^\d+\.\d+\.\d+\.\d+$", Utils.GetDBVersion());
        }
    }
}
