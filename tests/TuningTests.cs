namespace BeltaRa.Tests
{
    public class TuningTests
    {
        [Fact]
        public void EmbeddedTuningLoadsAndPassesItsChecksForSevenTiersOnly()
        {
            Tuning.Check(7);
            Assert.Equal(EconomyState.Types.Length, Tuning.Generation.Merchants.Count);
            // Upgrade stages from tiers 1..6 do not fit a ladder of six tiers.
            Assert.Throws<FormatException>(() => Tuning.Check(6));
        }
    }
}
