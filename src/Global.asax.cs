/*
 * Sets up the Web API routes when the application starts, then starts two repeating timers. The
 * first timer's interval comes from the AutoTimer setting, and on each tick it has the Redis
 * handler singleton remove keys by pattern. The second fires every 21600000 ms, which is six
 * hours, and resets the filter singleton.
 */
using System.Configuration;
using System.Web;
using System.Web.Http;

namespace Md5LuckyDice.Server
{
  public class WebApiApplication : HttpApplication
  {
    protected void Application_Start()
    {
      GlobalConfiguration.Configure(WebApiConfig.Register);
      StartTimerAuto();
      StartTimerAutoReset();
    }

    private static void StartTimerAuto()
    {
      System.Timers.Timer timer = new System.Timers.Timer();
      // int.Parse throws if AutoTimer is missing or not an integer, and that exception escapes
      // Application_Start.
      timer.Interval = int.Parse(ConfigurationManager.AppSettings["AutoTimer"]);
      timer.Elapsed += new System.Timers.ElapsedEventHandler(OnTimedAuto);
      // Enabling the timer starts it, and ticks repeat because AutoReset is left at its default of
      // true.
      timer.Enabled = true;
    }

    static void OnTimedAuto(object source, System.Timers.ElapsedEventArgs e)
    {
      Handlers.Md5LuckyDiceRedisHandler.Instance.RemoveByKeyParttern();
    }

    private static void StartTimerAutoReset()
    {
      System.Timers.Timer timer = new System.Timers.Timer();
      timer.Interval = 21600000;
      timer.Elapsed += new System.Timers.ElapsedEventHandler(OnTimedAutoReset);
      timer.Enabled = true;
    }

    static void OnTimedAutoReset(object source, System.Timers.ElapsedEventArgs e)
    {
      Handlers.Md5LuckyDiceFilter.Instance.Reset();
    }
  }
}
