/*
 * Represents one past bet session for JSON output; the three dice are JsonIgnore and reach clients
 * only as the formatted Result text.
 */
using Newtonsoft.Json;

using System;

namespace Md5LuckyDice.Server.DataAccess.DTO
{
    public class History
    {
        public long SessionID { get; set; }
        public int BetSide { get; set; }

        [JsonIgnore]
        public int Dice1 { get; set; }

        [JsonIgnore]
        public int Dice2 { get; set; }

        [JsonIgnore]
        public int Dice3 { get; set; }

        public string Result { get; set; }
        public long Bet { get; set; }
        public long Award { get; set; }
        public long Refund { get; set; }
        public DateTime CreateTime { get; set; }

        /// <summary>
        /// Returns the text and does not assign Result. Any die at or below zero, such as the -1
        /// empty marker, yields an empty string. Otherwise a sum above 10 is Tài: 2,4,5 gives
        /// "2-4-5 Tài", and 1,4,5 gives "1-4-5 Xỉu".
        /// </summary>
        public string SetResult(int dice1, int dice2, int dice3)
        {
            if (dice1 <= 0 || dice2 <= 0 || dice3 <= 0)
            {
                return string.Empty;
            }
            return string.Format("{0}-{1}-{2} {3}", dice1, dice2, dice3, (((dice1 + dice2 + dice3) > 10) ? "Tài" : "Xỉu"));
        }
    }
}
