using System;

namespace Md5LuckyDice.Server.Handlers
{
  /// <summary>
  /// Even minutes write ccuEven, odd minutes ccuOdd.
  /// </summary>
  public class Ccus
  {
    public Ccu ccuOdd = new Ccu();
    public Ccu ccuEven = new Ccu();
    private object thisLock = new object();

    /// <summary>
    /// Lấy ccu của phút hiện tại
    /// </summary>
    /// <returns></returns>
    public Ccu Get()
    {
      if (DateTime.Now.Minute % 2 == 0)
        return ccuEven;
      else
        return ccuOdd;
    }

    public Ccu Add(int Type, long UserId)
    {
      return this.Get().Add(Type, UserId);
    }

    /// <summary>
    /// Lấy
    /// </summary>
    /// <returns>kết quả</returns>
    public int[] Gets()
    {
      lock (thisLock)
      {
        // Reads the previous minute's bucket, which writers have left, and clears it before its
        // parity comes round again. Example: at 10:05 it reads ccuEven and returns [web, android,
        // ios, 0, 4].
        DateTime current = DateTime.Now.AddMinutes(-1);
        Ccu ccu;
        int pos = 0;
        if (current.Minute % 2 == 0)
        {
          ccu = ccuEven;
          pos = 0;
        }
        else
        {
          ccu = ccuOdd;
          pos = 1;
        }
        int android = ccu.Android.Count;
        int ios = ccu.Ios.Count;
        int web = ccu.Web.Count;
        //Clears
        ccu.Clears();

        return new int[] { web, android, ios, pos, current.Minute };
      }
    }

  }
}
