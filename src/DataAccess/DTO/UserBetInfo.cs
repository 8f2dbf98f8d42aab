/*
 * Records one bet by an account in a session: side, amount and time.
 */
using System;

namespace Md5LuckyDice.Server.DataAccess.DTO
{
    public class UserBetInfo
    {
        public long SessionID { get; set; }
        public long AccountID { get; set; }
        public int BetSide { get; set; }
        public long Amount { get; set; }
        public DateTime BetTime { get; set; }
    }
}
