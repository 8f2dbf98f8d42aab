/*
 * Plays an endless dice round on one background thread, started at the first read of Instance.
 * Each pass creates a session in the database and fixes its dice and an MD5 hash of a text holding
 * them. Listed bots then bet on a timer while players call Bet, the normal bots' totals are
 * corrected from the database, and the session is settled with awards pushed to the winners'
 * connections. Totals, per-account stakes and the jackpot bank live in Redis under session-based
 * keys, and thisLock orders their read-modify-write in this process. The handler itself is
 * broadcast to all clients at the start and each tick of betting, at its end and on the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using Md5LuckyDice.Server.DataAccess.DAO;
using Md5LuckyDice.Server.DataAccess.DTO;
using Md5LuckyDice.Server.DataAccess.Factory;
using Md5LuckyDice.Server.DataAccess.Model;
using Md5LuckyDice.Server.Hubs;
using Microsoft.AspNet.SignalR;
using MsWebGame.RedisCache.Cache;
using TraditionGame.Utilities;
using TraditionGame.Utilities.Session;

namespace Md5LuckyDice.Server.Handlers
{
  /// <summary>
  /// Runs the game round on its own thread and keeps the session state in Redis. Its public
  /// properties are what Md5sessionInfo sends to clients; the dice and the MD5 content stay hidden
  /// until ShowResult.
  /// </summary>
  public class Md5LuckyDiceRedisHandler
  {
    private const string Prefix = "TaiXiuMD5";
    private const int ServiceId = 1;
    /// <summary>
    /// Milliseconds; TimeLeft shows them divided by 1000, so 3 and 10 seconds.
    /// </summary>
    private const int EndBettingTime = 3000;
    private const int ShowResultTime = 10000;

    /// <summary>
    /// Creating the handler starts the round thread, and Lazy's default thread-safe mode makes only
    /// one handler and one thread, however many callers race on the first read.
    /// </summary>
    private static readonly Lazy<Md5LuckyDiceRedisHandler> instance = new Lazy<Md5LuckyDiceRedisHandler>(() =>
    {
      var handler = new Md5LuckyDiceRedisHandler();
      new Thread(handler.Run) { IsBackground = true, Name = "Md5LuckyDiceRound" }.Start();
      return handler;
    });

    /// <summary>
    /// Shared by the round thread and hub calls; it orders callers only inside this process, not
    /// other processes using the same cache.
    /// </summary>
    private readonly object thisLock = new object();
    private readonly RedisCacheProvider cache = new RedisCacheProvider();
    private readonly Ccus ccu = new Ccus();
    private DiceResult dice = new DiceResult();
    private string md5Content;
    private List<BotBetInfo> normalBots = new List<BotBetInfo>();
    private List<BotBetInfo> topBots = new List<BotBetInfo>();
    // The normal bots' accepted stakes and accounts per side, replaced at the end of betting by
    // what the database recorded.
    private long[] normalBotMoney = new long[2];
    private long[] normalBotAccounts = new long[2];
    /// <summary>
    /// Holds "botId:side" pairs seen this round, so a bot betting several times on one side counts
    /// as one account there.
    /// </summary>
    private readonly HashSet<string> botSides = new HashSet<string>();

    private Md5LuckyDiceRedisHandler()
    {
      CurrentState = GameState.PrepareNewRound;
    }

    public static Md5LuckyDiceRedisHandler Instance
    {
      get { return instance.Value; }
    }

    public long SessionID { get; private set; }
    public GameState CurrentState { get; private set; }
    /// <summary>Seconds left in the current phase.</summary>
    public int TimeLeft { get; private set; }
    public string Md5Encrypt { get; private set; }

    public long TotalBetTai { get { return PerSide(SessionID, KeyType.TotalBet)[(int)BetSide.Tai]; } }
    public long TotalBetXiu { get { return PerSide(SessionID, KeyType.TotalBet)[(int)BetSide.Xiu]; } }
    public long TotalAccountTai { get { return PerSide(SessionID, KeyType.Turn)[(int)BetSide.Tai]; } }
    public long TotalAccountXiu { get { return PerSide(SessionID, KeyType.Turn)[(int)BetSide.Xiu]; } }

    public int[] Dice
    {
      get { return CurrentState == GameState.ShowResult ? new[] { dice.Dice1, dice.Dice2, dice.Dice3 } : null; }
    }

    public string Md5Decrypt
    {
      get { return CurrentState == GameState.ShowResult ? md5Content : null; }
    }

    private static IMd5LuckyDiceDAO DAO
    {
      get { return AbstractFactory.Instance().CreateMd5LuckyDiceDAO(); }
    }

    private static dynamic ClientsAll
    {
      get { return GlobalHost.ConnectionManager.GetHubContext<Md5LuckyDiceHub>().Clients.All; }
    }

    /// <summary>What every cache key of the session starts with.</summary>
    private static string SessionKeyPrefix(long sessionId)
    {
      // The trailing dot keeps sessions apart: with session 1 current, "Session1." is no prefix of
      // session 12's keys, which RemoveByKeyParttern relies on.
      return CachingHandler.Instance.GeneralRedisKey(Prefix, "Session" + sessionId + ".");
    }

    private static string Key(long sessionId, KeyType type, string suffix = "")
    {
      return SessionKeyPrefix(sessionId) + type + suffix;
    }

    private static string JackpotKey
    {
      get { return CachingHandler.Instance.GeneralRedisKey(Prefix, KeyType.Jackpot.ToString()); }
    }

    /// <summary>A value per side (Tài, Xỉu) kept under the session's key.</summary>
    private long[] PerSide(long sessionId, KeyType type, string suffix = "")
    {
      return cache.Get<long[]>(Key(sessionId, type, suffix)) ?? new long[2];
    }

    /// <summary>Adds a stake, and a new account when it is the account's first on that side.</summary>
    private void AddTotals(long sessionId, int side, long money, int accounts)
    {
      // Bet calls this while already holding the lock, which works because C# monitors are
      // re-entrant for the same thread.
      lock (thisLock)
      {
        long[] totalBet = PerSide(sessionId, KeyType.TotalBet);
        long[] turn = PerSide(sessionId, KeyType.Turn);
        totalBet[side] += money;
        turn[side] += accounts;
        cache.Set(Key(sessionId, KeyType.TotalBet), totalBet);
        cache.Set(Key(sessionId, KeyType.Turn), turn);
      }
    }

    private static void PushToAccount(long accountId, Action<dynamic> send)
    {
      var context = GlobalHost.ConnectionManager.GetHubContext<Md5LuckyDiceHub>();
      foreach (string connectionId in Md5ConnectionHandler.Instance.GetConnections(accountId))
        send(context.Clients.Client(connectionId));
    }

    #region Round

    private void Run()
    {
      // An exception abandons the rest of the round; after a one-second pause the next pass starts
      // a new session.
      while (true)
      {
        try
        {
          if (!PrepareNewRound())
          {
            Thread.Sleep(5000);
            continue;
          }
          Betting();
          EndBetting();
          ShowResult();
        }
        catch (Exception ex)
        {
          NLogManager.PublishException(ex);
          Thread.Sleep(1000);
        }
      }
    }

    private bool PrepareNewRound()
    {
      CurrentState = GameState.PrepareNewRound;
      IMd5LuckyDiceDAO dao = DAO;
      long sessionId = dao.CreateSession();
      if (sessionId < 1)
      {
        NLogManager.LogMessage("PrepareNewRound-CreateSession failed: " + sessionId);
        return false;
      }

      var newDice = new DiceResult();
      int first, second, third;
      dao.CreateManualDice(sessionId, out first, out second, out third);
      // Database-set dice are used only when all three are 1 to 6; one bad value rolls all three
      // afresh.
      if (IsDie(first) && IsDie(second) && IsDie(third))
        newDice.GetNewResult(first, second, third);
      else
        newDice.GetNewResult();

      // Example: session 42 rolling 3, 5 and 6 gives "#42 3-5-6 " followed by 32 hex digits of a
      // new Guid, so the hash depends on more than the session and dice.
      string content = string.Format("#{0} {1}-{2}-{3} {4}", sessionId, newDice.Dice1, newDice.Dice2, newDice.Dice3, Guid.NewGuid().ToString("N"));
      string md5Encrypt, md5Decrypt;
      dao.CreateMd5hash(sessionId, Md5(content), content, out md5Encrypt, out md5Decrypt);
      if (string.IsNullOrEmpty(md5Encrypt))
      {
        NLogManager.LogMessage("PrepareNewRound-CreateMd5hash failed, SessionID: " + sessionId);
        return false;
      }

      cache.Set(Key(sessionId, KeyType.Info), new[] { md5Encrypt, content });
      cache.Set(Key(sessionId, KeyType.Result), new[] { newDice.Dice1, newDice.Dice2, newDice.Dice3 });
      dice = newDice;
      md5Content = content;
      Md5Encrypt = md5Encrypt;
      // SessionID moves to the new session only after its dice, text and hash are set, so readers
      // of the new id find them.
      SessionID = sessionId;
      normalBots = LoadBots(dao.GetActiveBotNormalList());
      topBots = LoadBots(dao.GetActiveBotTopList());
      normalBotMoney = new long[2];
      normalBotAccounts = new long[2];
      botSides.Clear();
      Thread.Sleep((int)GameState.CreateDiceTime);
      return true;
    }

    private void Betting()
    {
      TimeLeft = (int)GameState.BetTime / 1000;
      CurrentState = GameState.Betting;
      ClientsAll.Md5sessionInfo(this);
      for (int tick = 1; tick <= (int)GameState.LoopCount; tick++)
      {
        Thread.Sleep((int)GameState.DelayTime);
        // After tick t, TimeLeft is (LoopCount − t) × DelayTime / 1000, reaching 0 on the last
        // tick.
        TimeLeft = ((int)GameState.LoopCount - tick) * (int)GameState.DelayTime / 1000;
        // Bots bet by elapsed whole second: with a DelayTime of 500 ms, ticks 2 and 3 both give
        // second 1, so a bot listed for 1 bets twice; with 2000 ms, odd seconds never come up.
        BotsBet(tick * (int)GameState.DelayTime / 1000);
        ClientsAll.Md5sessionInfo(this);
      }
    }

    private void EndBetting()
    {
      CurrentState = GameState.EndBetting;
      TimeLeft = EndBettingTime / 1000;
      // Only normal bots are reconciled; a null list leaves the totals as they are.
      List<UserBetInfo> normalBets = DAO.GetBotNormalBetList(SessionID);
      if (normalBets != null)
      {
        for (int side = 0; side < 2; side++)
        {
          var onSide = normalBets.Where(b => b.BetSide == side).ToList();
          // Adds only the gap: 500 counted in memory on side 0 against 700 in the database adds
          // 200, and a negative gap lowers the total.
          AddTotals(SessionID, side, onSide.Sum(b => b.Amount) - normalBotMoney[side],
            onSide.Select(b => b.AccountID).Distinct().Count() - (int)normalBotAccounts[side]);
        }
      }
      ClientsAll.Md5sessionInfo(this);
      Thread.Sleep(EndBettingTime);
    }

    private void ShowResult()
    {
      IMd5LuckyDiceDAO dao = DAO;
      long sessionId = SessionID;
      long jackpot = 0;
      BankDice bank;
      // Under the lock, Bet cannot add to the bank between this read and the reset to 0.
      lock (thisLock)
      {
        bank = cache.Get<BankDice>(JackpotKey) ?? new BankDice();
        var defaultDice = new DefaultDice { XX1 = dice.Dice1, XX2 = dice.Dice2, XX3 = dice.Dice3 };
        // A jackpot roll pays the whole bank into this session and restarts it at 0; otherwise 0
        // is paid.
        if (defaultDice.IsJackpot())
        {
          jackpot = bank.BankJackpot;
          bank.BankJackpot = 0;
          cache.Set(JackpotKey, bank);
        }
      }
      // Settled before the state changes, so Dice and Md5Decrypt turn non-null only once the
      // database has finished the session.
      dao.FinishSession(sessionId, dice, bank.ToStringData(), jackpot);

      TimeLeft = ShowResultTime / 1000;
      CurrentState = GameState.ShowResult;
      // Awards reach only each winner's connections, before the broadcast that shows everyone the
      // dice.
      List<SessionResult> awards = dao.GetAwardSession(sessionId, ServiceId);
      if (awards != null)
      {
        foreach (SessionResult award in awards)
          PushToAccount(award.AccountID, c => c.Md5winResult(award));
      }
      ClientsAll.Md5sessionInfo(this);

      // The summon calls run inside ShowResult before the pause, so the phase lasts longer than
      // the announced ten seconds.
      SummonDragon(dao, sessionId);
      Thread.Sleep(ShowResultTime);
    }

    /// <summary>The streak event after a settlement: prizes pushed, then the streaks reset.</summary>
    private void SummonDragon(IMd5LuckyDiceDAO dao, long sessionId)
    {
      bool resetWin, resetLost;
      dao.CallHandleSummon(sessionId, out resetWin, out resetLost);
      SummonDragon summonDragon;
      List<SummonResult> winners = dao.GetCallSessionSummon(sessionId, out summonDragon);
      if (winners != null)
      {
        foreach (SummonResult winner in winners)
          PushToAccount(winner.AccountID, c => c.Md5summonResult(winner));
      }
      // Cached under the session and broadcast only when a win or loss dragon was summoned; a null
      // result does neither.
      if (summonDragon != null && (summonDragon.IsSummonDragonWin || summonDragon.IsSummonDragonLost))
      {
        cache.Set(Key(sessionId, KeyType.Summon), summonDragon);
        ClientsAll.Md5summonDragon(summonDragon);
      }
      if (resetWin)
        dao.ResetCordEvent(1);
      if (resetLost)
        dao.ResetCordEvent(2);
    }

    #endregion

    #region Bots

    private static List<BotBetInfo> LoadBots(List<BotBetInfo> bots)
    {
      if (bots == null) return new List<BotBetInfo>();
      foreach (BotBetInfo bot in bots)
      {
        bot.BetAt = new List<int>();
        // A comma list of elapsed seconds. Unparsable entries are skipped and int.TryParse allows
        // spaces, so "5, 10,x" gives 5 and 10, while a null RangeValues leaves the bot idle.
        foreach (string value in (bot.RangeValues ?? string.Empty).Split(','))
        {
          int second;
          if (int.TryParse(value, out second))
            bot.BetAt.Add(second);
        }
      }
      return bots;
    }

    private void BotsBet(int second)
    {
      // Normal bots go before top bots; a second listed twice still makes a bot bet only once per
      // tick.
      foreach (BotBetInfo bot in normalBots.Where(b => b.BetAt.Contains(second)))
        BotBet(bot, true);
      foreach (BotBetInfo bot in topBots.Where(b => b.BetAt.Contains(second)))
        BotBet(bot, false);
    }

    private void BotBet(BotBetInfo bot, bool isNormal)
    {
      IMd5LuckyDiceDAO dao = DAO;
      // A bot side other than 0 or 1 lets the database choose for this session; a choice outside 0
      // and 1 skips the bet.
      int side = (bot.Side == 0 || bot.Side == 1) ? bot.Side : dao.GetBotBetSide(SessionID);
      if (side != 0 && side != 1) return;
      // -99 is a database error, and it is below any Amount as well.
      if (dao.GetBetBankFund() < bot.Amount) return;

      var fund = cache.Get<BotFundSets>(CachingHandler.Instance.GeneralRedisKey(Prefix, "FundSets"));
      int status = dao.BotBet(SessionID, bot.BotId, bot.BotName, side, bot.Amount, fund == null ? 0 : fund.Balance);
      if (status < 0)
      {
        NLogManager.LogMessage(string.Format("BotBet-{0} refused: {1}", bot.BotId, status));
        return;
      }
      int newAccount = botSides.Add(bot.BotId + ":" + side) ? 1 : 0;
      // Only normal bots are tallied, for EndBetting's reconciliation; top bots go into the shared
      // totals alone.
      if (isNormal)
      {
        normalBotMoney[side] += bot.Amount;
        normalBotAccounts[side] += newAccount;
      }
      AddTotals(SessionID, side, bot.Amount, newAccount);
    }

    #endregion

    #region Players

    public int Bet(string nickname, long betValue, int betSide, int deviceId, out long betValueResult, out long accountsBalance, out string msg)
    {
      betValueResult = 0;
      accountsBalance = 0;
      msg = string.Empty;
      long accountId = AccountSession.AccountID;
      if (Md5LuckyDiceFilter.Instance.IsBlocked(accountId))
      {
        msg = "Tài khoản của bạn đang bị khóa đặt cược!";
        return -1005;
      }

      // Read once so the database bet and the cache updates name the same session even if the
      // round moves on meanwhile.
      long sessionId = SessionID;
      string clientIp = HttpContext.Current == null ? string.Empty : HttpContext.Current.Request.UserHostAddress;
      long balance;
      int status = DAO.Bet(sessionId, accountId, nickname, ServiceId, deviceId, clientIp, betSide, betValue, out balance);
      // A refused bet leaves the cache untouched and returns the database status; -1, -2 and -3
      // get their own message, any other a generic one.
      if (status < 0)
      {
        switch (status)
        {
          case -1: msg = "Phiên đã kết thúc, vui lòng chờ phiên tiếp theo!"; break;
          case -2: msg = "Tài khoản không tồn tại!"; break;
          case -3: msg = "Số dư không đủ!"; break;
          default: msg = "Hệ thống đang bận, vui lòng thử lại sau!"; break;
        }
        return status;
      }

      lock (thisLock)
      {
        long[] stake = PerSide(sessionId, KeyType.Bet, "." + accountId);
        // The account counts on a side only with its first stake there: 100 then 50 on one side
        // adds 1 account and returns 150 on the second bet.
        int newAccount = stake[betSide] == 0 ? 1 : 0;
        stake[betSide] += betValue;
        cache.Set(Key(sessionId, KeyType.Bet, "." + accountId), stake);
        AddTotals(sessionId, betSide, betValue, newAccount);
        betValueResult = stake[betSide];

        BankDice bank = cache.Get<BankDice>(JackpotKey) ?? new BankDice();
        bank.Sum(betValue);
        bank.IncBankJackpot(betValue);
        cache.Set(JackpotKey, bank);
      }
      accountsBalance = balance;
      UpdateCCU(accountId, deviceId);
      return 1;
    }

    public void BetOfAccount(long accId)
    {
      // The current session's stakes of the account, {0, 0} when none, sent as Tài then Xỉu to all
      // its connections.
      long[] stake = PerSide(SessionID, KeyType.Bet, "." + accId);
      PushToAccount(accId, c => c.Md5betOfAccount(stake[(int)BetSide.Tai], stake[(int)BetSide.Xiu]));
    }

    public int CordInfo()
    {
      long accountId = AccountSession.AccountID;
      AccountCordInfo info = DAO.GetAccountCordInfo(accountId);
      if (info == null) return -99;
      PushToAccount(accountId, c => c.Md5cordInfo(info));
      return 1;
    }

    public void UpdateCCU(long accId, int deviceId)
    {
      ccu.Add(deviceId, accId);
    }

    public Ccus ccus()
    {
      return ccu;
    }

    /// <summary>
    /// Drops the cache keys of every session but the current one; the jackpot bank stays.
    /// </summary>
    public void RemoveByKeyParttern()
    {
      string current = SessionKeyPrefix(SessionID);
      // Keys matching the session pattern are filtered here; every key of the current session,
      // per-account stakes included, shares its prefix and stays.
      foreach (string key in cache.Keys(CachingHandler.Instance.GeneralRedisKey(Prefix, "Session*")))
      {
        if (!key.StartsWith(current))
          cache.Remove(key);
      }
    }

    #endregion

    private static bool IsDie(int value)
    {
      return value >= 1 && value <= 6;
    }

    private static string Md5(string content)
    {
      using (MD5 md5 = MD5.Create())
      {
        byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(content));
        return string.Concat(hash.Select(b => b.ToString("x2")));
      }
    }
  }
}
