/*
 * Plays one shared round in RoundFixture and lets RoundTests check what it left behind: bet codes,
 * the revealed dice and hash, the payout, history, the jackpot bank, the bot's bet, the streak
 * prize and the Redis cleanup. The fixture forces the dice with manual_dice rows ahead of the
 * current session id. It then waits for the next session to open, places its bets in a fixed
 * order, waits for that session's state 1 and bets once more. xUnit runs InitializeAsync once
 * before the class's tests and DisposeAsync after them, so every test reads the same recorded
 * fields and messages.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using static Md5LuckyDice.Tests.Server;

namespace Md5LuckyDice.Tests
{
  /// <summary>
  /// Plays one whole round as clients do: the next session's dice are set to a triple 6, the winner
  /// is one win short of the streak event's goal and a bot bets at second 2.
  /// </summary>
  public class RoundFixture : IAsyncLifetime
  {
    public const int BotId = 77;
    public Account Winner, Loser, Poor;
    public Player WinnerPlayer, LoserPlayer, Watcher;
    public long SessionId;
    public int WinnerBet, LoserBet, FastBet, PoorBet, BlockedBet, LateBet;
    public string KeysDuringRound;
    public JToken Result;

    public async Task InitializeAsync()
    {
      Winner = NewAccount(1000000);
      Loser = NewAccount(1000000);
      Poor = NewAccount(1000);
      int goal = Convert.ToInt32(Sql("SELECT Goal FROM event_config WHERE CordWinOrLost = 1"));
      // The winner starts one win short, so this round's win reaches the goal; with a goal of 10,
      // 9 is stored.
      Sql("INSERT INTO account_cords (AccountID, CountCord, CordWinOrLost) VALUES (@p0, @p1, 1)", Winner.Id, goal - 1);
      // Its 7000 on side 0 is what Bot_BetsAtItsSecond sums for this session.
      Sql("INSERT INTO bots (BotId, BotName, Side, Amount, RangeValues, Kind) VALUES (@p0, 'bot77', 0, 7000, '2', 1)", BotId);
      Watcher = await Player.Enter(null);
      WinnerPlayer = await Player.Enter(Winner);
      LoserPlayer = await Player.Enter(Loser);

      // Other tests create sessions too, so the next ids all get the triple.
      long current = (long)(await Watcher.Session(0, 0))["SessionID"];
      // seq_1_to_200 adds 1 to 200 to the current id, so each of the next 200 sessions gets 6-6-6.
      Sql("INSERT INTO manual_dice SELECT @p0 + seq, 6, 6, 6 FROM seq_1_to_200", current);
      // Waits up to 150 seconds for a newer session in state 0, which becomes the round under
      // test.
      SessionId = (long)(await Watcher.Message("Md5sessionInfo", s => (long)s["SessionID"] > current && (int)s["CurrentState"] == 0, 150))["SessionID"];
      // Rows past the chosen session are removed, so only it keeps the forced triple.
      Sql("DELETE FROM manual_dice WHERE SessionID > @p0", SessionId);
      WinnerBet = await WinnerPlayer.Bet(10000, 0);
      // Two bets at once: MaxSpinPerSecond 2 allows one per 500 ms.
      int[] both = await Task.WhenAll(LoserPlayer.Bet(20000, 1), LoserPlayer.Bet(20000, 1));
      // One call returns 1 and the other -1003. Max and Min sort them whichever finishes first.
      LoserBet = both.Max();
      FastBet = both.Min();
      // Poor holds 1000 and tries 5000, which is expected to give -3.
      using (Player poor = await Player.Enter(Poor))
        PoorBet = await poor.Bet(5000, 0);
      using (Player blocked = await Player.Enter(Blocked))
        BlockedBet = await blocked.Bet(5000, 0);
      // A snapshot taken while the session is open, so the cleanup test can show keys existed
      // before they were dropped.
      KeysDuringRound = Redis("KEYS", "TaiXiuMD5:Session" + SessionId + ".*");

      // State 1 of this session carries the dice and the revealed content. The bet after it is
      // expected to be refused with -14.
      Result = await Watcher.Session(SessionId, 1);
      LateBet = await LoserPlayer.Bet(1000, 0);
    }

    public Task DisposeAsync()
    {
      // Deactivated so the bot stops betting into sessions other tests use.
      Sql("UPDATE bots SET IsActive = 0 WHERE BotId = @p0", BotId);
      Watcher.Dispose();
      WinnerPlayer.Dispose();
      LoserPlayer.Dispose();
      return Task.CompletedTask;
    }
  }

  public class RoundTests : IClassFixture<RoundFixture>
  {
    private readonly RoundFixture round;

    public RoundTests(RoundFixture round)
    {
      this.round = round;
    }

    [Fact]
    public async Task Bet_IsTakenDuringBetting_AndRefusedOtherwise()
    {
      Assert.Equal(1, round.WinnerBet);
      Assert.Equal(1, round.LoserBet);
      JToken success = await round.WinnerPlayer.Message("Md5betSuccess", b => (int)b["BetSide"] == 0, 5);
      Assert.Equal(10000, (long)success["BetValue"]);
      Assert.Equal(-1003, round.FastBet);
      Assert.Equal(-3, round.PoorBet);
      Assert.Equal(-1005, round.BlockedBet);
      Assert.Equal(-14, round.LateBet);
    }

    [Fact]
    public async Task Round_PaysTheWinner_AndRevealsTheHashedContent()
    {
      Assert.Equal(new[] { 6, 6, 6 }, round.Result["Dice"].Select(d => (int)d));
      using (MD5 md5 = MD5.Create())
      {
        // The UTF-8 content, hashed and written as lowercase hex, must equal the digest published
        // during betting.
        byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes((string)round.Result["Md5Decrypt"]));
        Assert.Equal((string)round.Result["Md5Encrypt"], string.Concat(hash.Select(b => b.ToString("x2"))));
      }
      Assert.StartsWith("#" + round.SessionId + " 6-6-6 ", (string)round.Result["Md5Decrypt"]);

      JToken win = await round.WinnerPlayer.Message("Md5winResult", w => true, 10);
      // At least 20000 for a 10000 stake, so at least double.
      Assert.True((long)win["Award"] >= 20000);
      Assert.Null(await round.LoserPlayer.Message("Md5winResult", w => true, 1));

      JToken history = (await Get("GetHistory", round.Winner)).First(h => (long)h["SessionID"] == round.SessionId);
      Assert.Equal("6-6-6 Tài", (string)history["Result"]);
      // Deleting this key first keeps GetSoiCau from answering with a value cached under it.
      Redis("DEL", "TaiXiuMD5:SoiCau");
      Assert.Contains(await Get("GetSoiCau?top=20"), s => (long)s["SessionID"] == round.SessionId);
    }

    [Fact]
    public async Task TripleSix_PaysTheJackpotBank()
    {
      JToken jackpot = null;
      // Searches up to five pages, since other sessions may push this one back in the list.
      for (int page = 1; jackpot == null && page <= 5; page++)
        jackpot = (await Get("GetJackpotsHis?page=" + page))["list"].FirstOrDefault(j => (long)j["session"] == round.SessionId);
      Assert.NotNull(jackpot);
      // Each bet adds a tenth of its stake to the bank.
      Assert.True((long)jackpot["jackpot"] >= 3000);
      Assert.Contains(jackpot["vinhDanh"], u => (string)u["nickname"] == round.Winner.Name);
    }

    [Fact]
    public async Task Bot_BetsAtItsSecond()
    {
      Assert.Equal(7000L, Convert.ToInt64(Sql("SELECT SUM(Amount) FROM bets WHERE SessionID = @p0 AND AccountID = @p1 AND IsBot = 1", round.SessionId, RoundFixture.BotId)));
      JToken betting = await round.Watcher.Message("Md5sessionInfo",
        s => (long)s["SessionID"] == round.SessionId && (int)s["CurrentState"] == 3, 1);
      // 17000 is the winner's 10000 plus the bot's 7000, both on side 0. Other bets may add to it,
      // hence at least.
      Assert.True((long)betting["TotalBetTai"] >= 17000);
      Assert.True((long)betting["TotalAccountTai"] >= 2);
    }

    [Fact]
    public async Task Streak_ReachingTheGoal_PaysAndResets()
    {
      long prize = Convert.ToInt64(Sql("SELECT PrizeValue FROM event_config WHERE CordWinOrLost = 1"));
      JToken summon = await round.WinnerPlayer.Message("Md5summonResult", s => true, 10);
      Assert.Equal(prize, (long)summon["PrizeValue"]);
      JToken dragon = await round.Watcher.Message("Md5summonDragon", d => (string)d["NickNameWin"] == round.Winner.Name, 10);
      Assert.True((bool)dragon["IsSummonDragonWin"]);
      // After the prize, the winner has no streak row with a count above 0.
      Assert.Equal(0L, Convert.ToInt64(Sql("SELECT COUNT(*) FROM account_cords WHERE AccountID = @p0 AND CountCord > 0", round.Winner.Id)));
    }

    [Fact]
    public async Task AutoTimer_DropsTheFinishedSessionsKeys()
    {
      Assert.Contains("TotalBet", round.KeysDuringRound);
      // WaitFor needs a reference type, so the probe maps an empty KEYS reply to "" and anything
      // else to null, waiting up to 90 seconds.
      string left = await WaitFor(() => Redis("KEYS", "TaiXiuMD5:Session" + round.SessionId + ".*") == "" ? "" : null, 90);
      Assert.Equal("", left);
    }
  }
}
