/*
 * Describes one bot's bet: its ID, name and style set, the side and amount, the BetAt integer list
 * and a RangeValues string.
 */
using System.Collections.Generic;

namespace Md5LuckyDice.Server.DataAccess.DTO
{
    public class BotBetInfo
    {
        public int BotId { get; set; }
        public string BotName { get; set; }
        public int StyleSetId { get; set; }
        public int Side { get; set; }
        public long Amount { get; set; }
        public List<int> BetAt { get; set; }
        public string RangeValues { get; set; }
    }
}
