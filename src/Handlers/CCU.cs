/*
 * Records the last time each user ID was seen, in one of three dictionaries chosen by device type.
 * Adding and clearing share one lock, and a total is summed across all three dictionaries.
 */
using System;
using System.Collections.Generic;

namespace Md5LuckyDice.Server.Handlers
{
  public class Ccu
  {

    public Dictionary<long, DateTime> Android = new Dictionary<long, DateTime>();
    public Dictionary<long, DateTime> Ios = new Dictionary<long, DateTime>();
    public Dictionary<long, DateTime> Web = new Dictionary<long, DateTime>();
    private object thisLock = new object();

    /// <summary>
    /// Type 2 goes to Android and 3 goes to Ios; any other value goes to Web. Re-adding a UserId
    /// only overwrites its time, so a user counts once per dictionary. Returns this for chaining.
    /// </summary>
    public Ccu Add(int Type, long UserId)
    {
      lock (thisLock)
      {
        if (Type == 2)
        {//Android
          Android[UserId] = DateTime.Now;
        }
        else if (Type == 3)
        {//IOS
          Ios[UserId] = DateTime.Now;
        }
        else
        {//1,4
          Web[UserId] = DateTime.Now;
        }
      }
      return this;
    }

    public int GetTotal()
    {
      // A user seen on two device types is counted in both.
      return Web.Count + Ios.Count + Android.Count;
    }
    public void Clears()
    {
      lock (thisLock)
      {
        Android.Clear();
        Ios.Clear();
        Web.Clear();
      }
    }
  }
}
