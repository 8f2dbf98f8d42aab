/*
 * Drives the hub over real connections to the running server. It checks the lobby entry messages,
 * session info during betting, the streak push, how a ping counts toward the per-minute CCU, CORS
 * and JSONP on the negotiate endpoint, and reconnecting after a stop. Each test makes its own
 * accounts through NewAccount, so parallel tests share no balances or streaks. Replies arrive on
 * their own schedule, so assertions read them through Player.Message, which polls the received
 * queue and gives null when nothing matches in time.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json.Linq;
using Xunit;
using static Md5LuckyDice.Tests.Server;

namespace Md5LuckyDice.Tests
{
  /// <summary>The hub's calls that need no particular round.</summary>
  public class HubTests
  {
    [Fact]
    public async Task EnterLobby_SendsSessionAndHistory_AndTheCallersBets()
    {
      using (Player guest = await Player.Enter(null))
      using (Player player = await Player.Enter(NewAccount(0)))
      {
        JToken session = await guest.Message("Md5sessionInfo", s => true, 10);
        Assert.True((long)session["SessionID"] > 0);
        Assert.NotNull(await guest.Message("Md5gameHistory", h => h.Type == JTokenType.Array, 10));
        // A guest gets no Md5betOfAccount, so this waits only 2 seconds, and null means none
        // arrived in that window.
        Assert.Null(await guest.Message("Md5betOfAccount", b => true, 2));
        Assert.Equal(0, (long)await player.Message("Md5betOfAccount", b => true, 10));
      }
    }

    [Fact]
    public async Task SessionInfo_NeverShowsTheDiceWhileBetting()
    {
      using (Player guest = await Player.Enter(null))
      {
        // Waits up to 90 seconds for state 0 of whichever session is current, because the round
        // may be in another state when the guest enters.
        JToken betting = await guest.Session(0, 0, 90);
        // Thirty-two characters is the hex length of a 16-byte MD5 digest.
        Assert.Equal(32, ((string)betting["Md5Encrypt"]).Length);
        Assert.Equal(JTokenType.Null, betting["Dice"].Type);
        Assert.Equal(JTokenType.Null, betting["Md5Decrypt"].Type);
        // Assert.Null, not a JSON null type, means the key is absent from the message.
        Assert.Null(betting["Instance"]);
      }
    }

    [Fact]
    public async Task CordInfo_PushesTheCallersStreak()
    {
      Account account = NewAccount(0);
      // Three in a row with CordWinOrLost 2 should come back as CordLost 3 and CordWin 0.
      Sql("INSERT INTO account_cords (AccountID, CountCord, CordWinOrLost) VALUES (@p0, 3, 2)", account.Id);
      using (Player guest = await Player.Enter(null))
      using (Player player = await Player.Enter(account))
      {
        // The guest's call is answered with -1001. The signed-in call returns 1 and then pushes
        // Md5cordInfo.
        Assert.Equal(-1001, await guest.Hub.Invoke<int>("CordInfo"));
        Assert.Equal(1, await player.Hub.Invoke<int>("CordInfo"));
        JToken cord = await player.Message("Md5cordInfo", c => true, 10);
        Assert.Equal(0, (int)cord["CordWin"]);
        Assert.Equal(3, (int)cord["CordLost"]);
        Assert.Equal(1, (int)cord["IsEventDragon"]);
      }
    }

    [Fact]
    public async Task PingPong_CountsThePlayerInTheNextMinutesCcu()
    {
      // Not starting after second 50 leaves time to enter and ping within the minute captured
      // below.
      while (DateTime.Now.Second > 50)
        await Task.Delay(1000);
      using (Player player = await Player.Enter(NewAccount(0)))
      {
        int minute = DateTime.Now.Minute;
        await player.Hub.Invoke("PingPong");
        // Waits for the clock to roll over, then reads the CCU, whose last entry must be the
        // captured minute.
        while (DateTime.Now.Minute == minute)
          await Task.Delay(500);
        JToken ccu = await Get("GetCCU");
        Assert.Equal(5, ccu.Count());
        Assert.True((int)ccu[0] >= 1);
        Assert.Equal(minute, (int)ccu[4]);
      }
    }

    [Fact]
    public async Task Cors_AllowsTheListedOriginsOnly_AndNoJsonp()
    {
      using (var http = new System.Net.Http.HttpClient())
      {
        foreach (string origin in new[] { "http://127.0.0.1:8080", "http://elsewhere.test" })
        {
          var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, Url + "/signalr/negotiate?clientProtocol=1.5");
          request.Headers.Add("Origin", origin);
          var response = await http.SendAsync(request);
          // The second entry of "a, b" is listed too.
          Assert.Equal(origin.Contains("127.0.0.1"), response.Headers.Contains("Access-Control-Allow-Origin"));
        }
        // No JSONP: a callback parameter still gets plain JSON, which a foreign page cannot read.
        string negotiate = await http.GetStringAsync(Url + "/signalr/negotiate?clientProtocol=1.5&callback=cb");
        // A JSONP reply would start with "cb(", so a leading "{" shows the callback was ignored.
        Assert.StartsWith("{", negotiate);
      }
    }

    [Fact]
    public async Task Disconnect_EndsTheConnection_AndTheAccountCanComeBack()
    {
      Account account = NewAccount(0);
      // Stopped by hand rather than in a using block, so the state can be checked before the same
      // account enters again.
      Player first = await Player.Enter(account);
      first.Connection.Stop();
      Assert.Equal(ConnectionState.Disconnected, first.Connection.State);
      using (Player again = await Player.Enter(account))
      {
        // A fresh connection for the same account is still answered in full.
        Assert.Equal(1, await again.Hub.Invoke<int>("CordInfo"));
        Assert.NotNull(await again.Message("Md5cordInfo", c => true, 10));
      }
    }
  }
}
