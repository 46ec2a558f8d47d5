using Xunit;

namespace Peldera.Tests {
    public class SmokeTests {
        [Fact]
        public void Runs() { Assert.True(true); }
    }
}
