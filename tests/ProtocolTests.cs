/*
 * Checks how request and reply names map to and from their text, how the Request values are laid
 * out, and RequestLimiter's window, all without starting a game, so this class belongs to no
 * collection.
 */
namespace BeltaRa.Tests
{
    public class ProtocolTests
    {
        [Fact]
        public void NamesRoundTripAndUnknownNamesReadAsUnknown()
        {
            Assert.Equal(Request.MailDepositCommission, Protocol.ReadRequest(Protocol.Name(Request.MailDepositCommission)));
            Assert.Equal(Reply.StockRefreshNotice, Protocol.ReadReply(Protocol.Name(Reply.StockRefreshNotice)));
            Assert.Equal(Request.Unknown, Protocol.ReadRequest("QUERY"));
            Assert.Equal(Reply.Unknown, Protocol.ReadReply(null));
            // Unknown has no name of its own, so asking for one throws.
            Assert.Throws<System.ArgumentOutOfRangeException>(() => Protocol.Name(Request.Unknown));
        }

        [Fact]
        public void DirectRequestsAreTheContiguousBuyToUpgradeBlock()
        {
            // DirectBrowse and DirectSettle share values with Buy and Upgrade, and MailTrade comes
            // before that block.
            Assert.Equal(Request.Buy, Request.DirectBrowse);
            Assert.Equal(Request.Upgrade, Request.DirectSettle);
            Assert.True(Request.MailTrade < Request.DirectBrowse);
        }

        [Fact]
        public void LimiterRefusesPastItsRateUntilTheWindowTurns()
        {
            var limiter = new RequestLimiter();
            // Key 7 gets MaximumRequests calls inside one window; the next call is refused, key 8
            // is counted apart, and key 7 is allowed again once WindowTicks have passed since its
            // first call.
            for (int i = 0; i < RequestLimiter.MaximumRequests; i++)
            {
                Assert.True(limiter.Allow(7, 1000 + i));
            }
            Assert.False(limiter.Allow(7, 2000));
            Assert.True(limiter.Allow(8, 2000));
            Assert.True(limiter.Allow(7, 1000 + RequestLimiter.WindowTicks));
        }
    }
}
