/*
 * Pairs an account ID with an award and a balance.
 */
namespace Md5LuckyDice.Server.DataAccess.DTO
{
    public class SessionResult
    {
        public long AccountID { get; set; }
        public long Award { get; set; }
        public long Balance { get; set; }
    }
}
