/*
 * Checks the game's Web API read actions against data the tests create themselves. Each test makes
 * fresh accounts and settles sessions with fixed dice and bets, through the statically imported
 * Server helpers or raw SQL, then reads an action's JSON through Get, either as a given account or
 * with none. The assertions pick out their own rows by session id or account name rather than
 * assuming an empty table. Some actions cache in Redis, so a test either deletes a key before the
 * first read or reads twice to show a cached answer outliving a change in the data.
 */
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using static Md5LuckyDice.Tests.Server;

namespace Md5LuckyDice.Tests
{
  /// <summary>The Web API actions, over rows the tests put in through the procedures.</summary>
  public class ApiTests
  {
    [Fact]
    public async Task GetHistory_ShowsSettledBetsWithTheirResult()
    {
      Account tai = NewAccount(100000), xiu = NewAccount(100000);
      // Dice 6, 4, 1 make 11. tai stakes 10000 on side 0 and xiu stakes 20000 on side 1; the
      // fourth argument, 0 here, is the session's jackpot amount, as the jackpot test shows.
      long sessionId = SettledSession(6, 4, 1, 0, Bet(tai, 0, 10000), Bet(xiu, 1, 20000));

      JToken taiRow = (await Get("GetHistory?top=5", tai)).First(r => (long)r["SessionID"] == sessionId);
      JToken xiuRow = (await Get("GetHistory?top=5", xiu)).First(r => (long)r["SessionID"] == sessionId);

      // 11 is Tài: the winner gets twice the stake back; the loser gets nothing.
      Assert.Equal("6-4-1 Tài", (string)taiRow["Result"]);
      Assert.Equal(20000, (long)taiRow["Award"]);
      Assert.Equal(0, (long)xiuRow["Award"]);
      // 100000 - 10000 + 20000 = 110000 for tai, and 100000 - 20000 = 80000 for xiu.
      Assert.Equal(110000, Balance(tai));
      Assert.Equal(80000, Balance(xiu));
      // Without a calling account the action answers JSON null rather than an empty list.
      Assert.Equal(JTokenType.Null, (await Get("GetHistory")).Type);
    }

    [Fact]
    public async Task GetSoiCau_ShowsLatestSessions_CachedFor60Seconds()
    {
      Account player = NewAccount(100000);
      // Clearing the key first makes the next read build the cache from the database, so the first
      // session is in it.
      Redis("DEL", "TaiXiuMD5:SoiCau");
      long first = SettledSession(3, 4, 3, 0, Bet(player, 1, 1000));
      JToken soiCau = await Get("GetSoiCau?top=500");
      JToken row = soiCau.First(r => (long)r["SessionID"] == first);
      Assert.Equal(new[] { 3, 4, 3 }, new[] { (int)row["Dice1"], (int)row["Dice2"], (int)row["Dice3"] });

      long second = SettledSession(2, 2, 2, 0, Bet(player, 1, 1000));
      // The second session settled after the cache was filled, so within the 60 seconds the cached
      // list is returned, and it lacks that session.
      Assert.DoesNotContain(await Get("GetSoiCau?top=500"), r => (long)r["SessionID"] == second);
    }

    [Fact]
    public async Task GetBigWinner_PutsTheBiggestAwardFirst()
    {
      Account whale = NewAccount(900000000);
      // Dice 6, 6, 5 make 17, a win for side 0; the award must outrank every other winner in the
      // table for the first-place check to hold.
      SettledSession(6, 6, 5, 0, Bet(whale, 0, 400000000));
      // The key is deleted after settling so that the next read recomputes and includes this
      // award.
      Redis("DEL", "TaiXiuMD5:BigWinner");

      JToken first = (await Get("GetBigWinner"))[0];
      Assert.Equal(whale.Name, (string)first["UserName"]);
      // 800000000 is twice the 400000000 stake.
      Assert.Equal(800000000, (long)first["Award"]);
    }

    [Fact]
    public async Task SessionInfo_AndResultSessionInfo_RevealTheContentOnlyOnceSettled()
    {
      Account tai = NewAccount(100000), xiu = NewAccount(100000);
      // The procedure hands the new session id back in the user variable @s, which the SELECT
      // reads.
      long open = System.Convert.ToInt64(Sql("CALL SP_CreateSession(@s, @r); SELECT @s"));
      Sql("CALL SP_CreateMd5hash(@p0, 'abc', 'secret', @e, @d, @r)", open);
      Sql("CALL SP_User_Bet(@p0, @p1, 1, 1, '', 0, 5000, @p2, @b, @r)", open, tai.Id, tai.Name);
      // The session is still open: its hash is shown, but the decrypted content stays empty
      // although 'secret' was stored.
      JToken before = (await Get("GetResultSessionInfo?sessionId=" + open))[0];
      Assert.Equal("abc", (string)before["Md5Encrypt"]);
      Assert.True(string.IsNullOrEmpty((string)before["Md5Decrypt"]));

      long settled = SettledSession(1, 2, 3, 0, Bet(tai, 0, 1000), Bet(xiu, 1, 2000), Bet(xiu, 1, 3000));
      JToken after = (await Get("GetResultSessionInfo?sessionId=" + settled))[0];
      Assert.Equal("content", (string)after["Md5Decrypt"]);
      // Dice 1 + 2 + 3 = 6 lose for side 0. The totals count accounts, not bets, so xiu's two bets
      // count once and each total is 1.
      Assert.Equal(1, (long)after["TotalAccountOdd"]);
      Assert.Equal(1, (long)after["TotalAccountEven"]);

      JToken bets = await Get("GetSessionInfo?sessionId=" + settled);
      Assert.Equal(new long[] { 1000, 2000, 3000 }, bets.Select(b => (long)b["Amount"]));
      // Bets come back in the order placed: the losing 1000 gets 0, and the two winning bets get
      // twice their stake.
      Assert.Equal(new long[] { 0, 4000, 6000 }, bets.Select(b => (long)b["Award"]));
      Assert.Equal(xiu.Name, (string)bets[2]["Nickname"]);
    }

    [Fact]
    public async Task GetEventSearchBox_PutsTheTwoLiveEntriesFirst()
    {
      JToken box = await Get("GetEventSearchBox");
      // Only the first two entries have a fixed order here; the rest just need to exist.
      Assert.Equal(new[] { 1, 2 }, box.Take(2).Select(e => (int)e["CordWinOrLost"]));
      Assert.True(box.Count() >= 4);
    }

    [Fact]
    public async Task GetEventHonors_RanksThePeriod_AndCachesPerCaller()
    {
      Account best = NewAccount(0), second = NewAccount(0);
      // A closed period of kind 2; LAST_INSERT_ID gives its generated id, which serves as the
      // recallCode.
      int recallCode = System.Convert.ToInt32(Sql("INSERT INTO event_periods (CordWinOrLost, Turn, IsClosed) VALUES (2, 9, 1); SELECT LAST_INSERT_ID()"));
      // second has the higher count (12 against 11) but the smaller prize (500 against 900).
      Sql("INSERT INTO event_winners (RecallCode, CordWinOrLost, SessionID, AccountID, Nickname, CountCord, PrizeValue) VALUES " +
          "(@p0, 2, 1, @p1, @p2, 12, 500), (@p0, 2, 1, @p3, @p4, 11, 900)", recallCode, second.Id, second.Name, best.Id, best.Name);

      JToken honors = await Get("GetEventHonors?top=10&cordType=2&recallCode=" + recallCode, second);
      Assert.Equal(new[] { best.Name, second.Name }, honors["LstEventHonors"].Select(h => (string)h["GameAccountName"]));
      // Asked by second, the list still puts best first, so it ranks by prize, not by count.
      // TopNo, CountCord and PrizeValue describe the caller's own row.
      Assert.Equal(2, (int)honors["TopNo"]);
      Assert.Equal(12, (int)honors["CountCord"]);
      Assert.Equal(500, (long)honors["PrizeValue"]);

      // The key holds account, kind and period: the same caller gets the cached ranking for 120 s.
      Sql("DELETE FROM event_winners WHERE RecallCode = @p0", recallCode);
      Assert.Equal(2, (await Get("GetEventHonors?top=10&cordType=2&recallCode=" + recallCode, second))["LstEventHonors"].Count());
      // A different account has its own cache key, so its read goes to the now empty table.
      Assert.Empty((await Get("GetEventHonors?top=10&cordType=2&recallCode=" + recallCode, best))["LstEventHonors"]);
    }

    [Fact]
    public async Task GetJackpotsHis_PagesByTen_GroupsWinnersByNickname()
    {
      Account big = NewAccount(1000000), small = NewAccount(1000000);
      // Dice 6, 6, 6 with a 9000 jackpot: the three 1000 bets on side 0 win, and small's 5000 on
      // side 1 does not.
      long jackpotSession = SettledSession(6, 6, 6, 9000, Bet(big, 0, 1000), Bet(big, 0, 1000), Bet(small, 0, 1000), Bet(small, 1, 5000));
      // Ten newer jackpot sessions push the first one onto page two, since a page holds ten and
      // newer sessions come first.
      for (int i = 0; i < 10; i++)
        SettledSession(1, 1, 1, 100, Bet(small, 1, 1000));

      JToken page1 = await Get("GetJackpotsHis?page=1");
      JToken page2 = await Get("GetJackpotsHis?page=2");
      var sessions1 = page1["list"].Select(j => (long)j["session"]).ToList();
      var sessions2 = page2["list"].Select(j => (long)j["session"]).ToList();
      Assert.Equal(10, sessions1.Count);
      Assert.True(sessions2.Max() < sessions1.Min());
      long triple6 = System.Convert.ToInt64(Sql("SELECT COUNT(*) FROM sessions WHERE Jackpot > 0 AND FirstDice = 6"));
      long triple1 = System.Convert.ToInt64(Sql("SELECT COUNT(*) FROM sessions WHERE Jackpot > 0 AND FirstDice = 1"));
      // percentTai is the integer share of triple-6 jackpots among the triple-6 and triple-1
      // jackpots in the whole table; for example, 1 and 10 give 100 / 11 = 9.
      Assert.Equal(triple6 * 100 / (triple6 + triple1), (long)page1["percentTai"]);

      JToken jackpot = page2["list"].First(j => (long)j["session"] == jackpotSession);
      Assert.Equal(9000, (long)jackpot["jackpot"]);
      // Shared by stake among the three winning bets: big staked two of them.
      Assert.Equal(new[] { big.Name, small.Name }, jackpot["vinhDanh"].Select(u => (string)u["nickname"]));
      // 9000 over 3000 of winning stake is 3 per coin: big's 2000 gives 6000, and small's 1000
      // gives 3000.
      Assert.Equal(new long[] { 6000, 3000 }, jackpot["vinhDanh"].Select(u => (long)u["coin"]));
    }
  }
}
