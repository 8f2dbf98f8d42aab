using Md5LuckyDice.Server.DataAccess.Factory;

namespace Md5LuckyDice.Server.Handlers
{
  /// <summary>
  /// The account blocked from betting, read from the database when first needed and again after
  /// Reset.
  /// </summary>
  public class Md5LuckyDiceFilter
  {
    private static readonly Md5LuckyDiceFilter instance = new Md5LuckyDiceFilter();
    private readonly object thisLock = new object();
    private long? blockedAccountId;

    public static Md5LuckyDiceFilter Instance
    {
      get { return instance; }
    }

    public bool IsBlocked(long accountId)
    {
      lock (thisLock)
      {
        if (blockedAccountId == null)
        {
          long blocked = AbstractFactory.Instance().CreateMd5LuckyDiceDAO().GetAccountBlackList();
          // -1 is a database error: nothing is kept, so the next bet asks again.
          if (blocked < 0) return false;
          blockedAccountId = blocked;
        }
        return blockedAccountId.Value > 0 && blockedAccountId.Value == accountId;
      }
    }

    public void Reset()
    {
      lock (thisLock)
      {
        blockedAccountId = null;
      }
    }
  }
}
