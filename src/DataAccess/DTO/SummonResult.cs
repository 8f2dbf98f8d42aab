/*
 * Pairs an account ID with a prize value and a balance.
 */
namespace Md5LuckyDice.Server.DataAccess.DTO
{
    public class SummonResult
    {
        public long AccountID { get; set; }
        public long PrizeValue { get; set; }
        public long Balance { get; set; }
    }
}
