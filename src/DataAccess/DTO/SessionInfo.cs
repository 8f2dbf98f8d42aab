using System;

namespace Md5LuckyDice.Server.DataAccess.DTO
{
    /// <summary>
    /// One bet of a session: who, side, amount, award, refund and time.
    /// </summary>
    public class SessionInfo
    {
        public string Nickname { get; set; }
        public int BetSide { get; set; }
        public long Amount { get; set; }
        public long Award { get; set; }
        public long Refund { get; set; }
        public DateTime CreateTime { get; set; }
    }
}
