/*
 * SignalR hub through which clients enter the lobby, bet, query CordInfo and ping. Each method
 * reads the account from the session and turns away callers without an account ID or name. Game
 * state is passed to the Redis handler singleton and connection tracking to the connection
 * handler. Results go back through caller callbacks or integer codes. Exceptions are logged and
 * then either swallowed or returned as -99. On disconnect, the connection ID is removed from the
 * connection handler.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using Md5LuckyDice.Server.DataAccess.DTO;
using Md5LuckyDice.Server.Handlers;
using Md5LuckyDice.Server.DataAccess.Factory;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using TraditionGame.Utilities;
using TraditionGame.Utilities.Caching;
using TraditionGame.Utilities.Session;

namespace Md5LuckyDice.Server.Hubs
{
  [HubName("md5luckydiceHub")]
  public class Md5LuckyDiceHub : Hub
  {
    #region Client Server

    [HubMethodName("EnterLobby")]
    public void EnterLobby()
    {
      try
      {
        // Session info and the last 15 history rows are sent before the sign-in check, so
        // anonymous callers still receive them. Only signed-in accounts get their connection
        // registered and BetOfAccount called.
        Clients.Caller.Md5sessionInfo(Md5LuckyDiceRedisHandler.Instance);
        List<SoiCau> soiCaus = AbstractFactory
            .Instance()
            .CreateMd5LuckyDiceDAO()
            .GetSoiCau(15);

        Clients.Caller.Md5gameHistory(soiCaus);
        long accId = AccountSession.AccountID;
        string accountName = AccountSession.AccountName;
        if (accId < 1 || string.IsNullOrEmpty(accountName))
        {
          NLogManager.LogMessage(string.Format("EL-NotAuthen-Acc:{0}", accId));
          return;
        }

        Handlers.Md5ConnectionHandler.Instance.PlayerConnect(accId, Context.ConnectionId);

        Md5LuckyDiceRedisHandler.Instance.BetOfAccount(accId);

      }
      catch (Exception ex)
      {
        NLogManager.PublishException(ex);
      }
    }

    [HubMethodName("Bet")]
    public int Bet(long betValue, int betSide, int deviceId)
    {
      try
      {
        #region checkcondition
        // Checks run in this order, each with its own code: a value under 1000 returns -10, a side
        // other than 0 or 1 returns -16, and a device outside 1 to 4 returns -13. No session
        // returns -1001, and a game not in Betting returns -14.
        if (betValue < 1000)
        {
          Clients.Caller.message("Giá trị đặt cửa tối thiểu là 1000!");
          return -10;
        }
        if (betSide != 0 && betSide != 1)
        {
          Clients.Caller.message("Cửa đặt không hợp lệ!");
          return -16;
        }
        if (deviceId < 1 || deviceId > 4)
        {
          Clients.Caller.message("DeviceID không hợp lệ!");
          return -13;
        }
        long accId = AccountSession.AccountID;
        string nickname = AccountSession.AccountName;
        if (accId < 1 || string.IsNullOrEmpty(nickname))
        {
          NLogManager.LogMessage(string.Format("Bet-NotAuthen-Acc:{0}", accId));
          Clients.Caller.message("Vui lòng đăng nhập!");
          return -1001;
        }
        if (Md5LuckyDiceRedisHandler.Instance.CurrentState != GameState.Betting)
        {
          Clients.Caller.message("Vui lòng chờ phiên tiếp theo!");
          return -14;
        }

        // An odd limit is rounded up to even. For example, 3 becomes 4, giving a window of 1000 /
        // 4 = 250 ms, and a second bet within that window returns -1003. The key joins session ID
        // and account ID, so the counts are kept separately for each session.
        float maxSpinPerSecond = int.Parse(ConfigurationManager.AppSettings["MaxSpinPerSecond"]);
        if (maxSpinPerSecond % 2 > 0)
        {
          maxSpinPerSecond += 1;
        }
        long sid = Md5LuckyDiceRedisHandler.Instance.SessionID;
        int count = CacheCounter.CheckAccountActionFrequencyMiliSecond(
            string.Format("{0}_{1}", sid, accId), 1000 / maxSpinPerSecond, "Bet");
        if (count > 1)
        {
          NLogManager.LogMessage(string.Format("BlockBetFast=> {0} ({1}) đặt cược 1 giây {2} lần.", nickname, accId, maxSpinPerSecond));
          return -1003;
        }
        #endregion

        long accountsBalance;
        long betValueResult = 0;
        string msg = string.Empty;
        // The handler returns the accepted value and the new balance through out parameters. A
        // result of zero or less is sent back with its message, and only a positive result reaches
        // the success path.
        int result = Md5LuckyDiceRedisHandler.Instance.Bet(nickname, betValue, betSide, deviceId, out betValueResult,
          out accountsBalance, out msg);

        if (result <= 0)
        {
          Clients.Caller.message(msg);
          return result;
        }

        BetSucess betSuccess = new BetSucess(accId, betValueResult, betSide);

        Clients.Caller.Md5betSuccess(betSuccess, accountsBalance);

        // Side 1 is logged as Xỉu and side 0 as Tài.
        NLogManager.Debug("Tài khoản :" + nickname + " Đặt cược cửa " + (betSide == 1 ? "Xỉu" : "Tài") + " Số tiền:" + betValue);

        // The notification is queued on a thread-pool worker, so the bet returns without waiting
        // on the HTTP call. Any failure there is only logged. The JSON body carries a message text
        // and gameid 13, and the message shows betValue formatted as currency with no decimals.
        System.Threading.ThreadPool.QueueUserWorkItem((o) =>
        {
          string url = "http://localhost:5005/push-system-send";
          string json = new JavaScriptSerializer().Serialize(new
          {
            message = "Game: TÀI XỈU MD5" + " - Tài khoản: [" + nickname + "] - Cửa đặt [" + (betSide == 1 ? "Xỉu" : "Tài") + "] - Tổng tiền đặt trong phiên: [" + string.Format("{0:C0}", Convert.ToDecimal(betValue)) + "]",
            gameid = 13
          });
          try
          {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url); //!< Tạo request

            request.KeepAlive = false;
            request.ProtocolVersion = HttpVersion.Version10;
            request.Method = "POST";

            request.ContentType = "application/json;charset=utf-8";
            request.UserAgent = "Mozilla/5.0";
            request.Headers.Add("Accept-Language", "en-US,en;q=0.5");

            // Convert the JSON body to a byte array for transmitting.
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            request.ContentLength = bytes.Length;

            // get stream data out of our request
            using (Stream os = request.GetRequestStream())
              os.Write(bytes, 0, bytes.Length);

            // The response body is read to the end and then discarded.
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) //!< Lấy Response
            using (StreamReader oReader = new StreamReader(response.GetResponseStream()))
            {
              oReader.ReadToEnd();
            }

          }
          catch (Exception ex)
          {
            NLogManager.PublishException(ex);
          }
        });
        return result;
      }
      catch (Exception e)
      {
        NLogManager.PublishException(e);
        return -99;// lỗi
      }
    }

    [HubMethodName("CordInfo")]
    public int CordInfo()
    {
      try
      {
        long accId = AccountSession.AccountID;
        string accountName = AccountSession.AccountName;
        if (accId < 1 || string.IsNullOrEmpty(accountName))
        {
          NLogManager.LogMessage(string.Format("CordInfo-NotAuthen-Acc:{0}", accId));
          return -1001;
        }

        // The handler's value is returned unchanged to the client.
        return Md5LuckyDiceRedisHandler.Instance.CordInfo();
      }
      catch (Exception e)
      {
        NLogManager.PublishException(e);
        return -99;// lỗi
      }
    }

    [HubMethodName("PingPong")]
    public void PingPong()
    {
      try
      {
        long accId = AccountSession.AccountID;
        string accountName = AccountSession.AccountName;
        int deviceId = AccountSession.DeviceType;
        if (accId < 1 || string.IsNullOrEmpty(accountName))
        {
          // <-- No Log for BotClient -->
          return;
        }
        // The device type from the session is passed along with the account so the handler can
        // record the ping.
        Md5LuckyDiceRedisHandler.Instance.UpdateCCU(accId, deviceId);
      }
      catch (Exception e)
      {
        NLogManager.PublishException(e);
      }
    }
    #endregion

    #region Overrides
    public override System.Threading.Tasks.Task OnConnected()
    {
      return base.OnConnected();
    }

    public override System.Threading.Tasks.Task OnDisconnected(bool stopCalled)
    {
      try
      {
        // Only the connection ID is known here, so removal goes by that ID. An error is logged and
        // does not stop the base call.
        Md5ConnectionHandler.Instance.PlayerDisconnect(Context.ConnectionId);
      }
      catch (Exception e)
      {
        NLogManager.PublishException(e);
      }
      // The base is always called with true, whatever value stopCalled had.
      return base.OnDisconnected(true);

    }

    public override System.Threading.Tasks.Task OnReconnected()
    {
      return base.OnReconnected();
    }
    #endregion
  }
}
