/*
 * Holds one entry in an event's honor list: rank ordinal, prize, account name, CountCord and
 * service ID.
 */
namespace Md5LuckyDice.Server.DataAccess.DTO
{
    public class EventHonors
    {
        public int NumberOrdinal { get; set; }
        public long PrizeValue { get; set; }
        public string GameAccountName { get; set; }
        public int CountCord { get; set; }
        public int ServiceID { get; set; }
    }
}
