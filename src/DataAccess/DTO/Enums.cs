/*
 * Shared enums: game phases, bet sides, and Redis key kinds. GameState also carries numeric
 * settings after EndBetting.
 */
namespace Md5LuckyDice.Server.DataAccess.DTO
{
    public enum GameState
    {
        Betting = 0,
        ShowResult = 1,
        PrepareNewRound = 2,

        EndBetting = 3,

        /// <summary>
        /// From here on, the members are numeric settings rather than phases.
        /// </summary>
        CreateDiceTime = 500,
        BetFirtTime = 66,
        BetSecondTimes = 81,
        BetThirdTimes = 86,
        BetTime = 50000,
        DelayTime = 1000,
        LoopCount = 50
    }
    public enum BetSide
    {
        Tai = 0,
        Xiu = 1,
        /// <summary>
        /// -99 lies outside the 0/1 sides.
        /// </summary>
        Unknow = -99
    }
    public enum KeyType
    {
        Exist = 0,
        TotalBet = 1,
        Turn = 2,
        Result = 3,
        Info = 4,
        Bet = 5,
        Summon = 6,
        Jackpot = 7
    }
}
