/*
 * Groups a list of EventHonors entries with a top number, a count and a prize value.
 */
using System.Collections.Generic;

namespace Md5LuckyDice.Server.DataAccess.DTO
{
    public class EventHonorsLumped
    {
        public List<EventHonors> LstEventHonors { get; set; }
        public int TopNo { get; set; }
        public int CountCord { get; set; }
        public long PrizeValue { get; set; }

        public EventHonorsLumped() { }
        public EventHonorsLumped(List<EventHonors> lstRs, int topNo, int countCord, long prizeVal)
        {
            // The list reference is stored as given, so later changes to the caller's list show up
            // here.
            LstEventHonors = lstRs;
            TopNo = topNo;
            CountCord = countCord;
            PrizeValue = prizeVal;
        }
    }
}
