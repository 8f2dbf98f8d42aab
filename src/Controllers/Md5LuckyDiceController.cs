/*
 * Read-only Web API endpoints for the dice game, each calling the DAO that AbstractFactory
 * creates. GetSoiCau, GetBigWinner and GetEventHonors first check Redis, query the DAO on a miss,
 * and store the result. A null DAO result is replaced by an empty object before caching.
 * Per-account endpoints read the caller from AccountSession.AccountID. Apart from GetJackpotsHis
 * and GetCCU, each method logs any exception and returns null.
 */
using Md5LuckyDice.Server.DataAccess.Factory;
using MsWebGame.RedisCache.Cache;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using TraditionGame.Utilities;
using TraditionGame.Utilities.Session;

namespace Md5LuckyDice.Server.Controllers
{
    public class Md5LuckyDiceController : ApiController
    {
        [HttpGet]
        [ActionName("GetSoiCau")]
        public List<DataAccess.DTO.SoiCau> GetSoiCau(int top = 100)
        {
            try
            {
                // The key does not include top, so until the entry expires every caller gets the
                // list stored by the first miss, whatever top they pass.
                var cacheKey = CachingHandler.Instance.GeneralRedisKey("TaiXiuMD5", "SoiCau");
                List<DataAccess.DTO.SoiCau> listRes = CachingHandler.Instance.GetListCache<DataAccess.DTO.SoiCau>(cacheKey);

                if (listRes != null) return listRes;

                listRes = AbstractFactory.Instance().CreateMd5LuckyDiceDAO().GetSoiCau(top);
                if (listRes == null)
                    listRes = new List<DataAccess.DTO.SoiCau>();

                // An empty list is cached as well, so repeated misses do not reach the database
                // until the entry expires.
                CachingHandler.Instance.AddListCache(cacheKey, listRes, 60);

                return listRes;
            }
            catch (Exception ex) { NLogManager.PublishException(ex); return null; }
        }
        [HttpGet]
        [ActionName("GetHistory")]
        public List<DataAccess.DTO.History> GetHistory(int top = 50)
        {
            try
            {
                long accountId = AccountSession.AccountID;
                // Callers without a session id below 1 get null, and the DAO is never called.
                if (accountId < 1) return null;

                var list = AbstractFactory.Instance().CreateMd5LuckyDiceDAO().GetHistory(accountId, top);
                if (list != null && list.Any())
                {
                    foreach (var item in list)
                    {
                        // Result is rebuilt from the three dice, overwriting whatever the DAO
                        // filled in.
                        item.Result = item.SetResult(item.Dice1, item.Dice2, item.Dice3);
                    }
                }
                return list;
            }
            catch (Exception ex) { NLogManager.PublishException(ex); return null; }
        }
        [HttpGet]
        [ActionName("GetBigWinner")]
        public List<DataAccess.DTO.BigWinner> GetBigWinner()
        {
            try
            {
                var cacheKey = CachingHandler.Instance.GeneralRedisKey("TaiXiuMD5", "BigWinner");
                List<DataAccess.DTO.BigWinner> listRes = CachingHandler.Instance.GetListCache<DataAccess.DTO.BigWinner>(cacheKey);

                if (listRes != null) return listRes;

                listRes = AbstractFactory.Instance().CreateMd5LuckyDiceDAO().GetBigWinner();
                if (listRes == null)
                    listRes = new List<DataAccess.DTO.BigWinner>();

                CachingHandler.Instance.AddListCache(cacheKey, listRes, 60);

                return listRes;
            }
            catch (Exception ex) { NLogManager.PublishException(ex); return null; }
        }
        [HttpGet]
        [ActionName("GetSessionInfo")]
        public List<Md5LuckyDice.Server.DataAccess.DTO.SessionInfo> GetSessionInfo(long sessionId)
        {
            try
            {
                // Ids below 1 return null without querying.
                if (sessionId < 1) return null;

                return AbstractFactory.Instance().CreateMd5LuckyDiceDAO().GetSessionInfo(sessionId);
            }
            catch (Exception ex) { NLogManager.PublishException(ex); return null; }
        }
        [HttpGet]
        [ActionName("GetResultSessionInfo")]
        public List<DataAccess.DTO.ResultSessionInfo> GetResultSessionInfo(long sessionId)
        {
            try
            {
                if (sessionId < 1) return null;

                return AbstractFactory.Instance().CreateMd5LuckyDiceDAO().GetResultSessionInfo(sessionId);
            }
            catch (Exception ex) { NLogManager.PublishException(ex); return null; }
        }
        [HttpGet]
        [ActionName("GetEventSearchBox")]
        public List<DataAccess.DTO.EventSearchBox> GetEventSearchBox()
        {
            try
            {
                var res = AbstractFactory.Instance().CreateMd5LuckyDiceDAO().GetEventSearchBox();
                // The two synthetic rows are added only when the DAO returns a list.
                if (res == null) return new List<DataAccess.DTO.EventSearchBox>();

                // Tai is inserted first and Xiu is then inserted at index 0, so the final order is
                // Xiu (CordWinOrLost 1), Tai (2), then the DAO rows.
                var resTaiWin = new DataAccess.DTO.EventSearchBox { RecallDate = DateTime.Now, CordWinOrLost = 2, RecallCode = 1 };
                var resXiuWin = new DataAccess.DTO.EventSearchBox { RecallDate = DateTime.Now, CordWinOrLost = 1, RecallCode = 1 };
                res.Insert(0, resTaiWin);
                res.Insert(0, resXiuWin);
                return res;
            }
            catch (Exception ex) { NLogManager.PublishException(ex); return null; }
        }
        [HttpGet]
        [ActionName("GetEventHonors")]
        public DataAccess.DTO.EventHonorsLumped GetEventHonors(int top, int cordType, int recallCode)
        {
            try
            {
                long accountId = AccountSession.AccountID;

                // cordType 1 maps to "Win" and any other value maps to "Lost". For example,
                // account 42 with cordType 1 and recallCode 3 gives "Honors.42.Win.3". top is not
                // part of the key.
                var cacheKey = CachingHandler.Instance.GeneralRedisKey("TaiXiuMD5", $"Honors.{accountId}.{((cordType == 1) ? "Win" : "Lost")}.{recallCode}");
                RedisCacheProvider redisProvider = new RedisCacheProvider();

                var res = redisProvider.Get<DataAccess.DTO.EventHonorsLumped>(cacheKey);

                // A cached object with an empty list counts as a miss, so empty results are stored
                // but still re-queried on every call.
                if (res != null && res.LstEventHonors.Any())
                    return res;

                res = AbstractFactory.Instance().CreateMd5LuckyDiceDAO().GetEventHonors(top, cordType, recallCode, accountId);
                if (res == null)
                    res = new DataAccess.DTO.EventHonorsLumped();

                // Cached for 120 seconds, twice as long as the list endpoints.
                redisProvider.SetSecond(cacheKey, res, 120);
                return res;
            }
            catch (Exception ex) { NLogManager.PublishException(ex); return null; }
        }
        [HttpGet]
        [ActionName("GetJackpotsHis")]
        public DataAccess.DTO.JackpotsHis GetJackpotsHis(int page = 1)
        {
            // There is no try/catch here, so DAO exceptions reach Web API's own error handling
            // instead of returning null.
            return AbstractFactory.Instance().CreateMd5LuckyDiceDAO().GetJackpots(page);
        }
        [HttpGet]
        [ActionName("GetCCU")]
        public int[] GetCCU()
        {
            // Reads the connected-user counts from the Redis handler singleton started in Startup.
            return Handlers.Md5LuckyDiceRedisHandler.Instance.ccus().Gets();
        }
    }
}
