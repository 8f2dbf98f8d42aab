namespace Md5LuckyDice.Server.DataAccess.DTO
{
    /// <summary>
    /// The bots' fund record kept in the cache by SetBotFundSets.
    /// </summary>
    public class BotFundSets
    {
        public long PrizeValue { get; set; }
        public long Balance { get; set; }
        public long TotalAddBalance { get; set; }
    }
}
