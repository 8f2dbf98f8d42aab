/*
 * Pairs an integer Type with a long Count.
 */
namespace Md5LuckyDice.Server.DataAccess.DTO
{
    public class JackpotRate
    {
        public int Type { get; set; }

        public long Count { get; set; }
    }
}
