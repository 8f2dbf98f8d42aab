/*
 * Keeps one process-wide map from hub connection id to account id: connecting stores or overwrites
 * the pair, disconnecting drops it, and an account with several connections has one entry for
 * each.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Md5LuckyDice.Server.Handlers
{
  /// <summary>
  /// Which signed-in account each hub connection belongs to, so the round can push to an account.
  /// </summary>
  public class Md5ConnectionHandler
  {
    private static readonly Md5ConnectionHandler instance = new Md5ConnectionHandler();
    private readonly ConcurrentDictionary<string, long> accountOfConnection = new ConcurrentDictionary<string, long>();

    public static Md5ConnectionHandler Instance
    {
      get { return instance; }
    }

    public void PlayerConnect(long accountId, string connectionId)
    {
      accountOfConnection[connectionId] = accountId;
    }

    public void PlayerDisconnect(string connectionId)
    {
      long accountId;
      accountOfConnection.TryRemove(connectionId, out accountId);
    }

    public List<string> GetConnections(long accountId)
    {
      // Scans every pair; an account with no connection gets an empty list.
      return accountOfConnection.Where(p => p.Value == accountId).Select(p => p.Key).ToList();
    }
  }
}
