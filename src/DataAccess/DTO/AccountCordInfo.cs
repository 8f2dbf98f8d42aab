/*
 * Holds an account's event win or loss count and the IsEventDragon value; CountCord and
 * CordWinOrLost are marked JsonIgnore so they never appear in JSON output.
 */
using Newtonsoft.Json;

namespace Md5LuckyDice.Server.DataAccess.DTO
{
    public class AccountCordInfo
    {
        public int CordWin { get; set; }
        public int CordLost { get; set; }

        [JsonIgnore]
        public int CountCord { get; set; }
        [JsonIgnore]
        public int CordWinOrLost { get; set; }
        public int IsEventDragon { get; set; }

        public AccountCordInfo(int countCord, int cordWinOrLost, int isvent)
        {
            IsEventDragon = isvent;
            // A flag of 1 stores the count as wins and 2 as losses; any other value leaves both at
            // zero. The constructor never assigns CountCord or CordWinOrLost.
            if (cordWinOrLost == 1)
            {
                CordWin = countCord;
                CordLost = 0;
            }
            else if (cordWinOrLost == 2)
            {
                CordWin = 0;
                CordLost = countCord;
            }
        }
    }
}
