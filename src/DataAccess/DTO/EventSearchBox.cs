/*
 * Holds event search criteria: recall date, turn, win-or-loss flag and recall code.
 */
using System;

namespace Md5LuckyDice.Server.DataAccess.DTO
{
    public class EventSearchBox
    {
        public DateTime RecallDate { get; set; }
        public int Turn { get; set; }
        public int CordWinOrLost { get; set; }
        public int RecallCode { get; set; }
    }
}
