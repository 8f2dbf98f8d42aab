/*
 * Shared helpers that reach the running server and its stores directly. They cover accounts and
 * raw SQL through MySqlConnector, settled sessions through stored procedures, GETs on the API,
 * Redis commands through a redis-cli process, and polling with WaitFor. Player wraps a SignalR hub
 * connection that records each subscribed message in a concurrent queue, which Message and Session
 * poll through WaitFor. Account ids come from one Interlocked counter, so tests in parallel
 * threads get distinct ids.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Transports;
using MySqlConnector;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(MaxParallelThreads = 16)]

namespace Md5LuckyDice.Tests
{
  /// <summary>
  /// The running server (scripts/test.sh starts it), its MariaDB database and its Redis cache.
  /// </summary>
  public static class Server
  {
    public const string Url = "http://127.0.0.1:8080";
    private const string Db = "Server=127.0.0.1;Port=3307;Database=md5luckydice;User ID=root;Password=;AllowUserVariables=True;";
    private static readonly HttpClient http = new HttpClient();
    /// <summary>
    /// Interlocked.Increment returns the new value, so the first account is 1001.
    /// </summary>
    private static long nextAccountId = 1000;
    /// <summary>Blocked before any test bets, since the server reads the blacklist once.</summary>
    public static readonly Account Blocked;

    static Server()
    {
      // The static constructor runs before any Server member is first used, so this row exists
      // before any test reaches Server.
      Blocked = NewAccount(1000000);
      Sql("INSERT INTO blacklist (AccountID) VALUES (@p0)", Blocked.Id);
    }

    public static Account NewAccount(long balance)
    {
      long id = Interlocked.Increment(ref nextAccountId);
      var account = new Account { Id = id, Name = "player" + id };
      Sql("INSERT INTO accounts (AccountID, Nickname, Balance) VALUES (@p0, @p1, @p2)", id, account.Name, balance);
      return account;
    }

    /// <summary>Runs SQL with @p0, @p1… and returns the first column of the first row.</summary>
    public static object Sql(string sql, params object[] values)
    {
      using (var connection = new MySqlConnection(Db))
      using (var command = new MySqlCommand(sql, connection))
      {
        connection.Open();
        // Values bind by position to @p0, @p1 and so on. Other @ names are user variables, which
        // AllowUserVariables=True in Db permits.
        for (int i = 0; i < values.Length; i++)
          command.Parameters.AddWithValue("@p" + i, values[i]);
        // First column of the first row, or null when no row comes back.
        return command.ExecuteScalar();
      }
    }

    public static long Balance(Account account)
    {
      return Convert.ToInt64(Sql("SELECT Balance FROM accounts WHERE AccountID = @p0", account.Id));
    }

    /// <summary>A settled session with the given bets (account, side, amount), through the procedures.</summary>
    public static long SettledSession(int dice1, int dice2, int dice3, long jackpot, params Tuple<Account, int, long>[] bets)
    {
      // The procedure writes the new id into @s, and the SELECT on the same connection reads it
      // back.
      long sessionId = Convert.ToInt64(Sql("CALL SP_CreateSession(@s, @r); SELECT @s"));
      // Each Sql call opens its own connection, so @e, @d and @r are only placeholders for the
      // procedures' output.
      Sql("CALL SP_CreateMd5hash(@p0, 'hash' , 'content', @e, @d, @r)", sessionId);
      foreach (var bet in bets)
        Sql("CALL SP_User_Bet(@p0, @p1, 1, 1, '127.0.0.1', @p2, @p3, @p4, @b, @r)", sessionId, bet.Item1.Id, bet.Item2, bet.Item3, bet.Item1.Name);
      Sql("CALL SP_FinishSession(@p0, @p1, @p2, @p3, @r, '', @p4, @f)", sessionId, dice1, dice2, dice3, jackpot);
      return sessionId;
    }

    public static Tuple<Account, int, long> Bet(Account account, int side, long amount)
    {
      return Tuple.Create(account, side, amount);
    }

    public static async Task<JToken> Get(string action, Account signedIn = null)
    {
      string url = Url + "/api/Md5LuckyDice/" + action;
      if (signedIn != null)
        url += (action.Contains("?") ? "&" : "?") + "accountId=" + signedIn.Id + "&accountName=" + signedIn.Name;
      string body = await http.GetStringAsync(url);
      return JToken.Parse(body);
    }

    public static string Redis(params string[] args)
    {
      // Arguments are joined by spaces on port 6380, so each must be one word.
      var start = new ProcessStartInfo("redis-cli", "-p 6380 " + string.Join(" ", args))
      {
        RedirectStandardOutput = true,
        UseShellExecute = false
      };
      using (var process = Process.Start(start))
      {
        // Reading all of the output before WaitForExit keeps a full pipe from stalling the child.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // Trimmed, so a KEYS reply with no matches is "".
        return output.Trim();
      }
    }

    public static async Task<T> WaitFor<T>(Func<T> probe, int seconds) where T : class
    {
      var stop = DateTime.UtcNow.AddSeconds(seconds);
      while (DateTime.UtcNow < stop)
      {
        T found = probe();
        if (found != null) return found;
        await Task.Delay(250);
      }
      // One last probe after the deadline, so a value that arrived at the edge still counts;
      // otherwise the result is null.
      return probe();
    }
  }

  public class Account
  {
    public long Id;
    public string Name;
  }

  /// <summary>
  /// A hub client over long polling, signed in as an account (or a guest), keeping every message it
  /// receives.
  /// </summary>
  public class Player : IDisposable
  {
    /// <summary>
    /// Only these method names are subscribed, so messages on any other method are not recorded.
    /// </summary>
    private static readonly string[] Methods =
    {
      "Md5sessionInfo", "Md5gameHistory", "Md5betSuccess", "Md5betOfAccount", "Md5winResult",
      "Md5cordInfo", "Md5summonResult", "Md5summonDragon", "message"
    };

    public readonly HubConnection Connection;
    public readonly IHubProxy Hub;
    public readonly ConcurrentQueue<Tuple<string, IList<JToken>>> Received = new ConcurrentQueue<Tuple<string, IList<JToken>>>();

    private Player(Account account)
    {
      var query = new Dictionary<string, string>();
      // A guest sends an empty query, so the connection carries no account.
      if (account != null)
      {
        query["accountId"] = account.Id.ToString();
        query["accountName"] = account.Name;
        query["deviceType"] = "1";
      }
      Connection = new HubConnection(Server.Url, query);
      Hub = Connection.CreateHubProxy("md5luckydiceHub");
      foreach (string method in Methods)
      {
        string name = method;
        // Each handler tags its arguments with the method name, so Message can filter the shared
        // queue.
        Hub.Subscribe(name).Received += args => Received.Enqueue(Tuple.Create(name, args));
      }
    }

    public static async Task<Player> Enter(Account account)
    {
      var player = new Player(account);
      // EnterLobby is invoked only after the long-polling connection has started.
      await player.Connection.Start(new LongPollingTransport());
      await player.Hub.Invoke("EnterLobby");
      return player;
    }

    /// <summary>The first argument of the first message of that method that matches.</summary>
    public Task<JToken> Message(string method, Func<JToken, bool> match, int seconds)
    {
      // Messages are never removed and the scan starts at the oldest, so a match that arrived
      // before the call counts, and repeated calls can return the same message.
      return Server.WaitFor(() => Received.Where(m => m.Item1 == method && match(m.Item2[0]))
        .Select(m => m.Item2[0]).FirstOrDefault(), seconds);
    }

    /// <summary>The session info of a session in that state, the current one when sessionId is 0.</summary>
    public Task<JToken> Session(long sessionId, int state, int seconds = 150)
    {
      // A sessionId of 0 matches any session in the given state.
      return Message("Md5sessionInfo", s => (sessionId == 0 || (long)s["SessionID"] == sessionId) && (int)s["CurrentState"] == state, seconds);
    }

    public Task<int> Bet(long value, int side)
    {
      // The third argument is fixed at 1. The server's int reply is returned as it stands.
      return Hub.Invoke<int>("Bet", value, side, 1);
    }

    public void Dispose()
    {
      Connection.Dispose();
    }
  }
}
