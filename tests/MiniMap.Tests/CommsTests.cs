/*
 * Checks that a received message's first line becomes its command and each later line becomes a
 * content entry.
 */
using Xunit;

namespace Vallara.DecalPlugins.MiniMap.Tests {
    public class CommsTests {
        [Fact]
        public void ReceivedDataSplitsEachLineAtItsFirstColonAndKeepsALineWithoutOneWhole() {
            CommsData data = new CommsReceivedEventArgs("getnotes\nnotes:1,2,3;4\nurl:http://x\nflag\n:lead").Data;
            Assert.Equal("getnotes", data.Command);
            Assert.Equal("1,2,3;4", data.Content["notes"]);
            Assert.Equal("http://x", data.Content["url"]);
            // A line with no colon, or with a colon only at its start, stays whole as a key
            // holding null.
            Assert.True(data.Content.ContainsKey("flag") && data.Content["flag"] == null);
            Assert.True(data.Content.ContainsKey(":lead") && data.Content[":lead"] == null);
        }
    }
}
