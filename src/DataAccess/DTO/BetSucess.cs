/*
 * Carries one bet as account, amount and side; the parameterless constructor lets the properties
 * be set afterwards.
 */
namespace Md5LuckyDice.Server.DataAccess.DTO
{
    public class BetSucess
    {
        public long AccountID { get; set; }
        public long BetValue { get; set; }
        public int BetSide { get; set; }

        public BetSucess() { }
        public BetSucess(long accountId, long betVal, int betSide)
        {
            AccountID = accountId;
            BetValue = betVal;
            BetSide = betSide;
        }
    }
}
