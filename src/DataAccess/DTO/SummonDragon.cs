/*
 * Holds the win-side and loss-side summon nicknames and prizes; the full constructor derives a
 * flag for each side.
 */
namespace Md5LuckyDice.Server.DataAccess.DTO
{
    public class SummonDragon
    {
        public string NickNameWin { get; set; }
        public long PrizeValueWin { get; set; }
        public string NickNameLost { get; set; }
        public long PrizeValueLost { get; set; }

        public bool IsSummonDragonWin { get; set; }
        public bool IsSummonDragonLost { get; set; }

        public SummonDragon()
        { }

        public SummonDragon(string nicknameWin, long prizevalueWin, string nicknameLost, long prizevalueLost)
        {
            NickNameWin = nicknameWin;
            PrizeValueWin = prizevalueWin;
            NickNameLost = nicknameLost;
            PrizeValueLost = prizevalueLost;

            // A side counts only with a non-empty nickname and a positive prize, so "abc" with 0
            // gives false. The parameterless constructor leaves both flags false.
            IsSummonDragonWin = ((string.IsNullOrEmpty(nicknameWin) || prizevalueWin <= 0) ? false : true);
            IsSummonDragonLost = ((string.IsNullOrEmpty(nicknameLost) || prizevalueLost <= 0) ? false : true);
        }
    }
}
