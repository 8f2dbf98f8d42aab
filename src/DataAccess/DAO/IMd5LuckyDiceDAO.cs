/*
 * Data-access contract for the dice game. It covers the round lifecycle (create a session, attach
 * its MD5 hash, take player and bot bets, finish with a DiceResult, read awards), bot selection,
 * cord and summon events, and the read queries behind the API controller. Several members return
 * extra values through out parameters instead of result objects.
 */
using Md5LuckyDice.Server.DataAccess.DTO;
using System.Collections.Generic;

namespace Md5LuckyDice.Server.DataAccess.DAO
{
    public interface IMd5LuckyDiceDAO
    {
        long CreateSession();
        string CreateMd5hash(long sessionId, string Md5Hash, string Md5Content, out string Md5Encrypt, out string Md5Decrypt);
        /// <summary>
        /// Returns an int code and passes the post-bet balance out through balance. BotBet instead
        /// takes the balance as an input.
        /// </summary>
        int Bet(long sessionId, long accountId, string nickname, int serviceId, int deviceId, string clientIp, int betSide, long betValue, out long balance);
        int BotBet(long sessionId, long accountId, string Nickname, int betSide, long betValue, long BalanceIn);
        void FinishSession(long sessionId, DiceResult result, string Info = "", long Jackpot = 0);
        List<SessionResult> GetAwardSession(long sessionId, int serviceId);
        long GetAccountBlackList();
        int GetBotBetSide(long sessionId);

        List<SoiCau> GetSoiCau(int top);
        List<BigWinner> GetBigWinner();
        List<SessionInfo> GetSessionInfo(long sessionId);
        List<ResultSessionInfo> GetResultSessionInfo(long sessionId);
        List<History> GetHistory(long accountId, int top);
        List<BotBetInfo> GetActiveBotNormalList();
        long GetBetBankFund();
        List<BotBetInfo> GetActiveBotTopList();

        List<UserBetInfo> GetBotNormalBetList(long sessionId);

        /// <summary>
        /// The three dice come back as out values, not as a DiceResult.
        /// </summary>
        void CreateManualDice(long sessionID, out int firstDice, out int secondDice, out int thirdDice);

        DTO.AccountCordInfo GetAccountCordInfo(long accountId);

        /// <summary>
        /// Reports through two out flags, one for the win cord and one for the lost cord.
        /// </summary>
        void CallHandleSummon(long sessionid,out bool isResetCordWin, out bool isResetCordLost);
        List<SummonResult> GetCallSessionSummon(long sessionId, out SummonDragon summonDragon);
        int ResetCordEvent(int cordType);

        List<Md5LuckyDice.Server.DataAccess.DTO.EventSearchBox> GetEventSearchBox();
        EventHonorsLumped GetEventHonors(int top, int cordType, int recallCode, long accountid);
        JackpotsHis GetJackpots(int page);
    }
}
