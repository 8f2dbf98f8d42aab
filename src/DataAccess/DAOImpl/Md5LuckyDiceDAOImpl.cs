/*
 * Wraps the dice game's SQL Server stored procedures behind the IMd5LuckyDiceDAO interface,
 * covering sessions, MD5 hash records, player and bot bets, dice results, history, rankings, event
 * data and jackpot history. Every method follows the same pattern: it builds a SqlParameter array,
 * opens a DBHelper on Config.Md5LuckyDiceConn or Config.EmulatorConn, runs one procedure, reads
 * output parameters, and closes the helper in finally. Exceptions are never rethrown. They are
 * logged through NLogManager and replaced with a sentinel such as -99, -1, null or an empty
 * string, so callers must check return values. FinishSession also passes a procedure output to
 * SetBotFundSets, which updates a BotFundSets record kept in Redis. GetJackpots is the one method
 * that makes several procedure calls on a single connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

using TraditionGame.Utilities;
using MsWebGame.RedisCache.Cache;
using Md5LuckyDice.Server.DataAccess.DAO;
using Md5LuckyDice.Server.DataAccess.DTO;
using Newtonsoft.Json;
using Md5LuckyDice.Server.DataAccess.Model;

namespace Md5LuckyDice.Server.DataAccess.DAOImpl
{
    /// <summary>
    /// Holds no fields, so each method is independent and opens and closes its own DBHelper. Calls
    /// on one instance share no state apart from the Redis record touched by SetBotFundSets.
    /// </summary>
    public class Md5LuckyDiceDAOImpl : IMd5LuckyDiceDAO
    {
        /// <summary>
        /// Tạo mã session
        /// </summary>
        public long CreateSession()
        {
            // Declared outside the try so the finally block can close it. The null check in
            // finally covers a failure inside the DBHelper constructor, which happens before the
            // assignment.
            DBHelper dbhelper = null;
            try
            {
                // Both parameters are outputs; the procedure takes no input and hands back the new
                // session id together with a status.
                SqlParameter[] parameters = new SqlParameter[2];
                parameters[0] = new SqlParameter("@_SessionId", SqlDbType.BigInt) { Direction = ParameterDirection.Output };
                parameters[1] = new SqlParameter("@_ResponseStatus", SqlDbType.Int) { Direction = ParameterDirection.Output };

                dbhelper = new DBHelper(Config.Md5LuckyDiceConn);

                dbhelper.ExecuteNonQuerySP("SP_CreateSession", parameters);

                // A negative status is returned in place of the id, so the sign tells the two
                // apart. For example, status -2 returns -2, while status 0 or 1 with id 5000
                // returns 5000. An exception returns -99, which also falls in the negative range.
                int returnCode = ConvertUtil.ToInt(parameters[1].Value);
                if (returnCode < 0)
                    return returnCode;

                return ConvertUtil.ToLong(parameters[0].Value);
            }
            catch (Exception ex)
            {
                NLogManager.PublishException(ex);
                return -99;
            }
            finally
            {
                if (dbhelper != null)
                    dbhelper.Close();
            }
        }

        /// <summary>
        /// Stores the hash and its content for a session and returns the encrypted value the
        /// procedure produces. The returned string is the same value written to Md5Encrypt.
        /// </summary>
        public string CreateMd5hash(long sessionId, string Md5Hash, string Md5Content, out string Md5Encrypt, out string Md5Decrypt)
        {
            DBHelper dbhelper = null;
            // Both out values are set before the try so they hold an empty string on every path,
            // including an exception.
            Md5Encrypt = "";
            Md5Decrypt = "";
            try
            {

                // Logs the session id, the hash and the content used to build it before anything
                // is sent to the database.
                NLogManager.LogMessage("Mã MD5:" + Md5Hash +
                                       " MÃ PHIÊN: " + sessionId +
                                      " NỘI DUNG TẠO MÃ MD5: " + Md5Content
                      );

                SqlParameter[] parameters = new SqlParameter[6];
                parameters[0] = new SqlParameter("@_SessionId", sessionId);
                parameters[1] = new SqlParameter("@_Md5Hash", Md5Hash);
                parameters[2] = new SqlParameter("@_Md5Content", Md5Content);
                // String outputs need an explicit Size; here both are capped at 255 characters.
                parameters[3] = new SqlParameter("@_Md5Encrypt", SqlDbType.NVarChar); parameters[3].Size = 255; parameters[3].Direction = ParameterDirection.Output;
                parameters[4] = new SqlParameter("@_Md5Decrypt", SqlDbType.NVarChar); parameters[4].Size = 255; parameters[4].Direction = ParameterDirection.Output;
                parameters[5] = new SqlParameter("@_ResponseStatus", SqlDbType.Int); parameters[5].Direction = ParameterDirection.Output;

                dbhelper = new DBHelper(Config.Md5LuckyDiceConn);

                dbhelper.ExecuteNonQuerySP("SP_CreateMd5hash", parameters);

                // This uses Convert.ToInt32 instead of ConvertUtil. Any exception it raises is
                // caught below, which leaves both out values empty and returns an empty string.
                int returnCode = Convert.ToInt32(parameters[5].Value);
                // Only the encrypt value depends on status 1. Md5Decrypt is read whatever the
                // status, so a caller can receive a decrypt value alongside an empty return.
                if (returnCode == 1)
                    Md5Encrypt = Convert.ToString(parameters[3].Value);
                Md5Decrypt = Convert.ToString(parameters[4].Value);
            }
            catch (Exception ex)
            {
                NLogManager.PublishException(ex);
            }
            finally
            {
                if (dbhelper != null)
                    dbhelper.Close();
            }

            return Md5Encrypt;
        }

        /// <summary>
        /// Đặt cược Tài - Xỉu
        /// </summary>
        /// <param name="betSide">Phía đặt cược</param>
        /// <param name="balance">Số dư sau khi đặt cược</param>
        public int Bet(
                        long sessionId,
                        long accountId,
                        string nickname,
                        int serviceId, int deviceId, string clientIp,
                        int betSide, long betValue, out long balance
                    )
        {
            // Returns the procedure's status code; -99 means an exception occurred. The balance
            // out value is valid only when the return is zero or greater.
            DBHelper dbhelper = null;
            // Set before the try so a failed call leaves balance at 0 rather than unassigned.
            balance = 0;
            try
            {
                // Parameters are matched to the procedure by name, which is why @_Nickname can sit
                // after @_Amount here.
                SqlParameter[] parameters = new SqlParameter[10];
                parameters[0] = new SqlParameter("@_SessionID", sessionId);
                parameters[1] = new SqlParameter("@_AccountID", accountId);
                parameters[2] = new SqlParameter("@_ServiceID", serviceId);
                parameters[3] = new SqlParameter("@_DeviceID", deviceId);
                parameters[4] = new SqlParameter("@_ClientIP", clientIp);
                parameters[5] = new SqlParameter("@_BetSide", betSide);
                parameters[6] = new SqlParameter("@_Amount", betValue);
                parameters[7] = new SqlParameter("@_Nickname", nickname);
                parameters[8] = new SqlParameter("@_Balance", SqlDbType.BigInt) { Direction = ParameterDirection.Output };
                parameters[9] = new SqlParameter("@_ResponseStatus", SqlDbType.Int) { Direction = ParameterDirection.Output };

                dbhelper = new DBHelper(Config.Md5LuckyDiceConn);

                dbhelper.ExecuteNonQuerySP("SP_User_Bet", parameters);

                int returnCode = ConvertUtil.ToInt(parameters[9].Value);
                // The balance output is read only for a non-negative status. On a rejected bet the
                // caller gets 0, not whatever the procedure left in that output.
                if (returnCode >= 0)
                    balance = ConvertUtil.ToLong(parameters[8].Value);

                return returnCode;
            }
            catch (Exception ex)
            {
                NLogManager.PublishException(ex);
                return -99;
            }
            finally
            {
                if (dbhelper != null)
                    dbhelper.Close();
            }
        }

        /// <summary>
        /// Hoàn thành session
        /// </summary>
        public void FinishSession(long sessionId, DiceResult result, string Info = "", long Jackpot = 0)
        {
            // Returns nothing, so a failure is visible only in the logs. The default Info of ""
            // and Jackpot of 0 are sent to the procedure as ordinary values.
            DBHelper dbhelper = null;
            try
            {
                // This first log always prints status 0 because it runs before the procedure. The
                // second log after the call records the real status.
                NLogManager.LogMessage(string.Format("FinishSession-SessionID:{0}| Dice:{1}-{2}-{3}--Status:{4}",
                        sessionId,
                        result.Dice1,
                        result.Dice2,
                        result.Dice3,
                        0
                    ));


                SqlParameter[] parameters = new SqlParameter[8];
                parameters[0] = new SqlParameter("@_SessionID", sessionId);
                parameters[1] = new SqlParameter("@_FirstDice", result.Dice1);
                parameters[2] = new SqlParameter("@_SecondDice", result.Dice2);
                parameters[3] = new SqlParameter("@_ThirdDice", result.Dice3);
                parameters[4] = new SqlParameter("@_ResponseStatus", SqlDbType.Int) { Direction = ParameterDirection.Output };
                parameters[5] = new SqlParameter("@_Info", Info);
                parameters[6] = new SqlParameter("@_Jackpot", Jackpot);
                // @_FundAdd is an output that is read only when the status is 1.
                parameters[7] = new SqlParameter("@_FundAdd", SqlDbType.BigInt) { Direction = ParameterDirection.Output };

                dbhelper = new DBHelper(Config.Md5LuckyDiceConn);

                // This is the only call in the class that uses the ExecuteNonQuerySP overload
                // taking an extra integer, 900, ahead of the parameters.
                dbhelper.ExecuteNonQuerySP("SP_FinishSession", 900, parameters);


                int returnCode = ConvertUtil.ToInt(parameters[4].Value);

                NLogManager.LogMessage(string.Format("FinishSession-SessionID:{0}| Dice:{1}-{2}-{3}--Status:{4}",
                        sessionId,
                        result.Dice1,
                        result.Dice2,
                        result.Dice3,
                        returnCode
                    ));

                // Only a status of exactly 1 moves the procedure's FundAdd amount into the Redis
                // bot fund. An exception thrown by SetBotFundSets is caught by this method's catch
                // and logged.
                if(returnCode==1)
                {
                    //Tang fund cho bot
                    long moneyAdd = ConvertUtil.ToLong(parameters[7].Value);
                    // The "#,###" format prints 0 as an empty string, so a zero amount appears in
                    // the log with nothing after the colon.
                    NLogManager.LogMessage("FinishSession-FundAdd: " + moneyAdd.ToString("#,###"));
                    SetBotFundSets(moneyAdd);
                }
            }
            catch (Exception ex)
            {
                NLogManager.PublishException(ex);
            }
            finally
            {
                if (dbhelper != null)
                    dbhelper.Close();
            }
        }

        /// <summary>
        /// Kiểm tra tài khoản có bị khóa đặt cược hay ko
        /// </summary>
        public long GetAccountBlackList()
        {
            // Sends no account id; the only parameter is the output @_AccountID. The method
            // returns that value, or -1 on exception.
            DBHelper dbhelper = null;
            try
            {
                SqlParameter[] parameters = new SqlParameter[1];
                parameters[0] = new SqlParameter("@_AccountID", SqlDbType.BigInt) { Direction = ParameterDirection.Output };

                dbhelper = new DBHelper(Config.Md5LuckyDiceConn);

                dbhelper.ExecuteNonQuerySP("SP_User_BlackList", parameters);

                return ConvertUtil.ToLong(parameters[0].Value);
            }
            catch (Exception ex)
            {
                NLogManager.PublishException(ex);

                return -1;
            }
            finally
            {
                if (dbhelper != null)
                    dbhelper.Close();
            }
        }

        /// <summary>
        /// Lấy danh sách mã thanh toán thưởng theo sessionId
        /// </summary>
        public List<SessionResult> GetAwardSession(long sessionId, int serviceId)
        {
            // Returns the rows from SP_AwardSession for the session and service. It returns null
            // only when an exception was logged.
            DBHelper dbhelper = null;
            try
            {
                SqlParameter[] parameters = new SqlParameter[2];
                parameters[0] = new SqlParameter("@_SessionID", sessionId);
                parameters[1] = new SqlParameter("@_ServiceID", serviceId);

                dbhelper = new DBHelper(Config.Md5LuckyDiceConn);
                return dbhelper.GetListSP<SessionResult>("SP_AwardSession", parameters);
            }
            catch (Exception ex)
            {
                NLogManager.PublishException(ex);

                return null;
            }
            finally
            {
                if (dbhelper != null)
                    dbhelper.Close();
            }
        }

        /// <summary>
        /// Lấy phía bot đặt cược
        /// </summary>
        public int GetBotBetSide(long sessionId)
        {
            // Returns the procedure's @_Side output, or -99 on exception. Callers have to treat
            // -99 as a failure and not as a side.
            DBHelper dbhelper = null;
            try
            {
                SqlParameter[] parameters = new SqlParameter[2];
                parameters[0] = new SqlParameter("@_SessionID", sessionId);
                parameters[1] = new SqlParameter("@_Side", SqlDbType.Int) { Direction = ParameterDirection.Output };

                dbhelper = new DBHelper(Config.Md5LuckyDiceConn);

                dbhelper.ExecuteNonQuerySP("SP_Bot_Dice", parameters);

                return ConvertUtil.ToInt(parameters[1].Value);
            }
            catch (Exception ex)
            {
                NLogManager.PublishException(ex);

                return -99;
            }
            finally
            {
                if (dbhelper != null)
                    dbhelper.Close();
            }
        }


        public List<SoiCau> GetSoiCau(int top)
        {
            // @_TopCount is passed through unchanged; any limit on the number of rows is applied
            // by the procedure.
            DBHelper dbhelper = null;
            try
            {
                SqlParameter[] parameters = new SqlParameter[1];
                parameters[0] = new SqlParameter("@_TopCount", top);

                dbhelper = new DBHelper(Config.Md5LuckyDiceConn);

                return dbhelper.GetListSP<SoiCau>("SP_GetSoiCau", parameters);
            }
            catch (Exception ex)
            {
                NLogManager.PublishException(ex);

                return null;
            }
            finally
            {
                if (dbhelper != null)
                    dbhelper.Close();
            }
        }

        public List<BigWinner> GetBigWinner()
        {
            // SP_Rank is called without parameters and its rows are mapped to BigWinner. It
            // returns null on exception.
            DBHelper dbhelper = null;
            try
            {

                dbhelper = new DBHelper(Config.Md5LuckyDiceConn);

                return dbhelper.GetListSP<BigWinner>("SP_Rank");
            }
            catch (Exception ex)
            {
                NLogManager.PublishException(ex);

                return null;
            }
            finally
            {
                if (dbhelper != null)
                    dbhelper.Close();
            }
        }

        /// <summary>
        /// Lấy danh sách tóm tắt cược theo Session
        /// </summary>
        public List<SessionInfo> GetSessionInfo(long sessionId)
        {
            // Maps SP_SessionInfo rows to SessionInfo. It returns null on exception, which is
            // different from an empty list.
            DBHelper dbhelper = null;
            try
            {
                SqlParameter[] parameters = new SqlParameter[1];
                parameters[0] = new SqlParameter("@_SessionID", sessionId);

                dbhelper = new DBHelper(Config.Md5LuckyDiceConn);

                return dbhelper.GetListSP<SessionInfo>("SP_SessionInfo", parameters);
            }
            catch (Exception ex)
            {
                NLogManager.PublishException(ex);

                return null;
            }
            finally
            {
                if (dbhelper != null)
                    dbhelper.Close();
            }
        }

        /// <summary>
        /// Lấy danh sách tóm tắt cược theo Session
        /// </summary>
        public List<ResultSessionInfo> GetResultSessionInfo(long sessionId)
        {
            // Uses the same session id input as GetSessionInfo but calls SP_HashSessionInfo and
            // maps the rows to ResultSessionInfo.
            DBHelper dbhelper = null;
            try
            {
                SqlParameter[] parameters = new SqlParameter[1];
                parameters[0] = new SqlParameter("@_SessionID", sessionId);

                dbhelper = new DBHelper(Config.Md5LuckyDiceConn);

                return dbhelper.GetListSP<ResultSessionInfo>("SP_HashSessionInfo", parameters);
            }
            catch (Exception ex)
            {
                NLogManager.PublishException(ex);

                return null;
            }
            finally
            {
                if (dbhelper != null)
                    dbhelper.Close();
            }
        }

        /// <summary>
        /// Lịch sử đặt cược của user
        /// </summary>
        public List<History> GetHistory(long accountId, int top)
        {
            // Both the account id and the row count are passed straight to SP_TransactionHistory.
            // It returns null on exception.
            DBHelper dbhelper = null;
            try
            {
                SqlParameter[] parameters = new SqlParameter[2];
                parameters[0] = new SqlParameter("@_AccountID", accountId);
                parameters[1] = new SqlParameter("@_TopCount", top);

                dbhelper = new DBHelper(Config.Md5LuckyDiceConn);

                return dbhelper.GetListSP<History>("SP_TransactionHistory", parameters);
            }
            catch (Exception ex)
            {
                NLogManager.PublishException(ex);

                return null;
            }
            finally
            {
                if (dbhelper != null)
                    dbhelper.Close();
            }
        }

        /// <summary>
        /// Lấy danh sách bot đặt cược Normal
        /// </summary>
        public List<BotBetInfo> GetActiveBotNormalList()
        {
            DBHelper dbhelper = null;
            try
            {
                // The bot methods use Config.EmulatorConn, a different database from the game's
                // Md5LuckyDiceConn.
                dbhelper = new DBHelper(Config.EmulatorConn);

                return dbhelper.GetListSP<BotBetInfo>("SP_LD_MD5_ActiveBotNormal_Get");
            }
            catch (Exception ex)
            {
                NLogManager.PublishException(ex);

                return null;
            }
            finally
            {
                if (dbhelper != null)
                    dbhelper.Close();
            }
        }
        /// <summary>
        /// Lấy giá trị quỹ còn lại
        /// </summary>
        public long GetBetBankFund()
        {
            // Reads the single @_PrizeValue output from SP_Check_BetBank on the emulator database.
            // A return of -99 is indistinguishable in type from a real value, so callers must
            // treat it as the error marker.
            DBHelper dbhelper = null;
            try
            {
                SqlParameter[] parameters = new SqlParameter[1];
                parameters[0] = new SqlParameter("@_PrizeValue",  SqlDbType.BigInt) { Direction = ParameterDirection.Output };

                dbhelper = new DBHelper(Config.EmulatorConn);

                dbhelper.ExecuteNonQuerySP("SP_Check_BetBank", parameters);

                return ConvertUtil.ToLong(parameters[0].Value);
            }
            catch (Exception ex)
            {
                NLogManager.PublishException(ex);

                return -99;
            }
            finally
            {
                if (dbhelper != null)
                    dbhelper.Close();
            }
        }

        /// <summary>
        /// Lấy danh sách bot đặt cược Top
        /// </summary>
        public List<BotBetInfo> GetActiveBotTopList()
        {
            // Same shape as GetActiveBotNormalList but calls SP_LD_MD5_ActiveBotTop_Get.
            DBHelper dbhelper = null;
            try
            {
                dbhelper = new DBHelper(Config.EmulatorConn);

                return dbhelper.GetListSP<BotBetInfo>("SP_LD_MD5_ActiveBotTop_Get");
            }
            catch (Exception ex)
            {
                NLogManager.PublishException(ex);

                return null;
            }
            finally
            {
                if (dbhelper != null)
                    dbhelper.Close();
            }
        }

        /// <summary>
        /// Lấy danh sách bot đặt cược Normal
        /// </summary>
        public List<UserBetInfo> GetBotNormalBetList(long sessionId)
        {
            // Despite its summary, this returns UserBetInfo rows for one session rather than
            // BotBetInfo, read from the emulator database.
            DBHelper dbhelper = null;
            try
            {
                SqlParameter[] parameters = new SqlParameter[1];
                parameters[0] = new SqlParameter("@_SessionID", sessionId);

                dbhelper = new DBHelper(Config.EmulatorConn);

                return dbhelper.GetListSP<UserBetInfo>("SP_LD_MD5_BotNormalBet_Get", parameters);
            }
            catch (Exception ex)
            {
                NLogManager.PublishException(ex);

                return null;
            }
            finally
            {
                if (dbhelper != null)
                    dbhelper.Close();
            }
        }

        /// <summary>
        /// Tạo ket qua thumanual
        /// </summary>
        public void CreateManualDice(long sessionId, out int firstDice, out int secondDice, out int thirdDice)
        {
            // Returns the three dice only through out values. They are zeroed first, so after an
            // exception the caller receives 0-0-0.
            DBHelper dbhelper = null;
            firstDice = 0; secondDice = 0; thirdDice = 0;
            try
            {
                SqlParameter[] parameters = new SqlParameter[4];
                parameters[0] = new SqlParameter("@_SessionID", sessionId);
                parameters[1] = new SqlParameter("@_FirstDice", SqlDbType.Int) { Direction = ParameterDirection.Output };
                parameters[2] = new SqlParameter("@_SecondDice", SqlDbType.Int) { Direction = ParameterDirection.Output };
                parameters[3] = new SqlParameter("@_ThirdDice", SqlDbType.Int) { Direction = ParameterDirection.Output };

                dbhelper = new DBHelper(Config.EmulatorConn);

                // The procedure runs on the emulator database and fills the three dice outputs for
                // the session; nothing is written to the game database here.
                dbhelper.ExecuteNonQuerySP("SP_Md5_Normal_Manual_Dice", parameters);

                firstDice = ConvertUtil.ToInt(parameters[1].Value);
                secondDice = ConvertUtil.ToInt(parameters[2].Value);
                thirdDice = ConvertUtil.ToInt(parameters[3].Value);

                NLogManager.LogMessage(string.Format("CreateManualDice-SessionID:{0}: Dice:{1}-{2}-{3}", sessionId, firstDice, secondDice, thirdDice));
            }
            catch (Exception ex)
            {
                NLogManager.PublishException(ex);
            }
            finally
            {
                if (dbhelper != null)
                    dbhelper.Close();
            }
        }

        /// <summary>
        /// Bot Đặt cược Tài - Xỉu
        /// </summary>
        public int BotBet(long sessionId, long accountId, string Nickname, int betSide, long betValue, long BalanceIn)
        {
            // Unlike Bet, this sends the bot's balance in as @_BalanceIn and gets no balance back.
            // It returns the status, or -99 on exception.
            DBHelper dbhelper = null;
            try
            {
                SqlParameter[] parameters = new SqlParameter[7];
                parameters[0] = new SqlParameter("@_SessionID", sessionId);
                parameters[1] = new SqlParameter("@_AccountID", accountId);
                parameters[2] = new SqlParameter("@_BetSide", betSide);
                parameters[3] = new SqlParameter("@_Amount", betValue);
                parameters[4] = new SqlParameter("@_Nickname", Nickname);
                parameters[5] = new SqlParameter("@_ResponseStatus", SqlDbType.Int) { Direction = ParameterDirection.Output };
                parameters[6] = new SqlParameter("@_BalanceIn", BalanceIn);

                dbhelper = new DBHelper(Config.EmulatorConn);

                dbhelper.ExecuteNonQuerySP("SP_LD_MD5_Bot_Bet", parameters);


                return ConvertUtil.ToInt(parameters[5].Value);
            }
            catch (Exception ex)
            {
                NLogManager.PublishException(ex);

                return -99;
            }
            finally
            {
                if (dbhelper != null)
                    dbhelper.Close();
            }
        }

        /// <summary>
        /// Combines three output values into one AccountCordInfo, or returns null on exception.
        /// </summary>
        public AccountCordInfo GetAccountCordInfo(long accountId)
        {
            DBHelper dbhelper = null;
            try
            {
                SqlParameter[] parameters = new SqlParameter[4];
                parameters[0] = new SqlParameter("@_AccountID", accountId);
                parameters[1] = new SqlParameter("@_CountCord", SqlDbType.Int) { Direction = ParameterDirection.Output };
                parameters[2] = new SqlParameter("@_CordWinOrLost", SqlDbType.Int) { Direction = ParameterDirection.Output };
                parameters[3] = new SqlParameter("@_IsEvent", SqlDbType.Int) { Direction = ParameterDirection.Output };

                dbhelper = new DBHelper(Config.Md5LuckyDiceConn);

                dbhelper.ExecuteNonQuerySP("SP_AccountCord_GetInfo", parameters);

                int countCord = ConvertUtil.ToInt(parameters[1].Value);
                int cordType = ConvertUtil.ToInt(parameters[2].Value);
                int isEvent = ConvertUtil.ToInt(parameters[3].Value);
                // The constructor takes the values in the order count, type, event flag, matching
                // the order of the outputs.
                return new AccountCordInfo(countCord, cordType, isEvent);
            }
            catch (Exception ex)
            {
                NLogManager.PublishException(ex);

                return null;
            }
            finally
            {
                if (dbhelper != null)
                    dbhelper.Close();
            }
        }

        /// <summary>
        /// Both out flags are false after an exception. The catch assigns them because the try may
        /// fail before they are set.
        /// </summary>
        public void CallHandleSummon(long sessionId, out bool isResetCordWin, out bool isResetCordLost)
        {
            DBHelper dbhelper = null;
            try
            {
                SqlParameter[] parameters = new SqlParameter[3];
                parameters[0] = new SqlParameter("@_SessionID", sessionId);
                parameters[1] = new SqlParameter("@_IsResetCordWin", SqlDbType.Bit) { Direction = ParameterDirection.Output };
                parameters[2] = new SqlParameter("@_IsResetCordLost", SqlDbType.Bit) { Direction = ParameterDirection.Output };

                dbhelper = new DBHelper(Config.Md5LuckyDiceConn);

                dbhelper.ExecuteNonQuerySP("SP_Recall_Handle", parameters);

                isResetCordWin = ConvertUtil.ToBool(parameters[1].Value);
                isResetCordLost = ConvertUtil.ToBool(parameters[2].Value);
            }
            catch (Exception ex)
            {
                NLogManager.PublishException(ex);
                isResetCordWin = false;
                isResetCordLost = false;
            }
            finally
            {
                if (dbhelper != null)
                    dbhelper.Close();
            }
        }

        /// <summary>
        /// Returns the procedure's rows and delivers the four output values through summonDragon.
        /// </summary>
        public List<SummonResult> GetCallSessionSummon(long sessionId, out SummonDragon summonDragon)
        {
            DBHelper dbhelper = null;
            // Declared outside the try so the method can return it after the finally. If the rows
            // load but a later step throws, the caller gets that list with summonDragon set to
            // null.
            List<SummonResult> list = null;
            try
            {
                SqlParameter[] parameters = new SqlParameter[5];
                parameters[0] = new SqlParameter("@_SessionID", sessionId);
                // The display-name outputs are capped at 50 characters by the declared size.
                parameters[1] = new SqlParameter("@_DisplayNameWin", SqlDbType.NVarChar, 50) { Direction = ParameterDirection.Output };
                parameters[2] = new SqlParameter("@_PrizeValueWin", SqlDbType.BigInt) { Direction = ParameterDirection.Output };
                parameters[3] = new SqlParameter("@_DisplayNameLost", SqlDbType.NVarChar, 50) { Direction = ParameterDirection.Output };
                parameters[4] = new SqlParameter("@_PrizeValueLost", SqlDbType.BigInt) { Direction = ParameterDirection.Output };

                dbhelper = new DBHelper(Config.Md5LuckyDiceConn);

                list = dbhelper.GetListSP<SummonResult>("SP_RecallSession", parameters);

                // The outputs are read only after GetListSP returns, once the procedure's results
                // have been consumed.
                string WinUserName = ConvertUtil.ToString(parameters[1].Value);
                long WinPrizeValue = ConvertUtil.ToLong(parameters[2].Value);
                string LostUserName = ConvertUtil.ToString(parameters[3].Value);
                long LostPrizeValue = ConvertUtil.ToLong(parameters[4].Value);

                summonDragon = new SummonDragon(WinUserName, WinPrizeValue, LostUserName, LostPrizeValue);
            }
            catch (Exception ex)
            {
                NLogManager.PublishException(ex);

                summonDragon = null;
            }
            finally
            {
                if (dbhelper != null)
                    dbhelper.Close();
            }

            return list;
        }

        public int ResetCordEvent(int cordType)
        {
            DBHelper dbhelper = null;
            try
            {
                SqlParameter[] parameters = new SqlParameter[2];
                parameters[0] = new SqlParameter("@_CordWinOrLost", cordType);
                parameters[1] = new SqlParameter("@_ResponseStatus", SqlDbType.Int) { Direction = ParameterDirection.Output };

                dbhelper = new DBHelper(Config.Md5LuckyDiceConn);

                dbhelper.ExecuteNonQuerySP("SP_AccountCord_Reset", parameters);

                return ConvertUtil.ToInt(parameters[1].Value);
            }
            catch (Exception ex)
            {
                NLogManager.PublishException(ex);

                return -99;
            }
            finally
            {
                if (dbhelper != null)
                    dbhelper.Close();
            }
        }

        /// <summary>
        /// Danh sach chắt có thể thu hoạch
        /// </summary>
        public List<EventSearchBox> GetEventSearchBox()
        {
            // SP_RecallInfo_GetList takes no parameters. The method returns null on exception.
            DBHelper dbhelper = null;
            try
            {
                dbhelper = new DBHelper(Config.Md5LuckyDiceConn);

                return dbhelper.GetListSP<EventSearchBox>("SP_RecallInfo_GetList");
            }
            catch (Exception ex)
            {
                NLogManager.PublishException(ex);

                return null;
            }
            finally
            {
                if (dbhelper != null)
                    dbhelper.Close();
            }
        }


        /// <summary>
        /// Danh sách những người đạt giả thưởng
        /// </summary>
        public EventHonorsLumped GetEventHonors(int top, int cordType, int recallCode, long accountid)
        {
            // Runs one procedure that returns both a list of rows and three scalar outputs for the
            // given account, then packs them together.
            DBHelper dbhelper = null;
            try
            {
                SqlParameter[] parameters = new SqlParameter[7];
                parameters[0] = new SqlParameter("@_TopCount", top);
                parameters[1] = new SqlParameter("@_CordWinOrLost", cordType);
                parameters[2] = new SqlParameter("@_RecallCode", recallCode);
                parameters[3] = new SqlParameter("@_AccountID", accountid);
                parameters[4] = new SqlParameter("@_CountCord", SqlDbType.Int) { Direction = ParameterDirection.Output };
                parameters[5] = new SqlParameter("@_TopNo", SqlDbType.Int) { Direction = ParameterDirection.Output };
                parameters[6] = new SqlParameter("@_PrizeValue", SqlDbType.BigInt) { Direction = ParameterDirection.Output };

                dbhelper = new DBHelper(Config.Md5LuckyDiceConn);

                List<EventHonors> list = dbhelper.GetListSP<EventHonors>("SP_RecallHonors_GetList", parameters);

                int countCord = ConvertUtil.ToInt(parameters[4].Value);
                int topNo = ConvertUtil.ToInt(parameters[5].Value);
                long prizeValue = ConvertUtil.ToLong(parameters[6].Value);

                // The constructor order is list, topNo, countCord, prizeValue. This differs from
                // the output parameter order, so the arguments must not be reordered to match the
                // parameters.
                return new EventHonorsLumped(list, topNo, countCord, prizeValue);
            }
            catch (Exception ex)
            {
                NLogManager.PublishException(ex);

                return null;
            }
            finally
            {
                if (dbhelper != null)
                    dbhelper.Close();
            }
        }

        /// <summary>
        /// Reads, modifies and writes the Redis record as separate cache calls, with no lock around
        /// them.
        /// </summary>
        public void SetBotFundSets(long moneyadd)
        {
            // The key is built from the fixed pair "TaiXiuMD5" and "FundSets", so every caller
            // shares a single fund record.
            string fundKey = CachingHandler.Instance.GeneralRedisKey("TaiXiuMD5", "FundSets");
            RedisCacheProvider cache = new RedisCacheProvider();
            if(cache.Exists(fundKey))
            {
                BotFundSets botFund = cache.Get<BotFundSets>(fundKey);
                if(botFund != null)
                {
                    // The same amount is added to both PrizeValue and Balance. For example,
                    // Balance 500, PrizeValue 200 and moneyadd 50 become 550 and 250.
                    botFund.PrizeValue += moneyadd;
                    botFund.Balance += moneyadd;
                    cache.Set<BotFundSets>(fundKey, botFund);
                }
                else
                {
                    // When the key exists but reads back as null, the record is reset to
                    // TotalAddBalance and Balance of 100000000 and moneyadd is not applied. The
                    // branch where the key is missing below does the same.
                    BotFundSets newBotFund = new BotFundSets();
                    newBotFund.TotalAddBalance = 100000000;
                    newBotFund.Balance = 100000000;
                    cache.Set<BotFundSets>(fundKey, newBotFund);
                }

            }
            else
            {
                BotFundSets newBotFund = new BotFundSets();
                newBotFund.TotalAddBalance = 100000000;
                newBotFund.Balance = 100000000;
                cache.Set<BotFundSets>(fundKey, newBotFund);
            }
        }
        #region JackpotHis

        public JackpotsHis GetJackpots(int page)
        {
            DBHelper dbhelper = null;
            // Created before the try so that an exception still returns an object carrying the
            // requested Page.
            JackpotsHis jackpots = new JackpotsHis();
            jackpots.Page = page;
            List<JackpotDetail> list=new List<JackpotDetail>();
            try
            {
                dbhelper = new DBHelper(Config.Md5LuckyDiceConn);

                // For page 3 the start row is 21 and the page covers rows 21 to 30. A page of 0
                // gives a start row of -9, which is passed on as is.
                List<SqlParameter> parameters = new List<SqlParameter>();
                // START_ROW is the 1-based first row of the page, and the page size is fixed at 10
                // rows.
                parameters.Add(new SqlParameter("@START_ROW", (page - 1) * 10 + 1));
                parameters.Add(new SqlParameter("@MAX_ROWS", 10));
                parameters.Add(new SqlParameter("@_TotalRecord", SqlDbType.Int) { Direction = ParameterDirection.Output });

                // parameters.ToArray copies only the references, so the @_TotalRecord output
                // written during this call can still be read later through parameters[2].
                list = dbhelper.GetListSP<JackpotDetail>("SP_Jackpot_Session", parameters.ToArray());

                // SP_Jackpot_Rate takes no parameters.
                List<JackpotRate> jackpotRates = dbhelper.GetListSP<JackpotRate>("SP_Jackpot_Rate");

                NLogManager.Debug(JsonConvert.SerializeObject(jackpotRates));

                // When the rate call returns null or no rows, both percentages keep their default
                // values.
                if (jackpotRates != null && jackpotRates.Count > 0)
                {
                    // Uses a long factor so the multiplication is done in 64-bit arithmetic before
                    // dividing.
                    long multi = 100;
                    // With a single row, everything goes to one side. A Type of 6 gives percentTai
                    // 100; any other Type gives percentXiu 100.
                    if(jackpotRates.Count==1)
                    {
                        //Tất cả đặt 1 bên
                        if (jackpotRates[0].Type == 6)
                        {
                            jackpots.percentTai = 100;
                            jackpots.percentXiu = 0;
                        }
                        else
                        {
                            jackpots.percentTai = 0;
                            jackpots.percentXiu = 100;
                        }
                    }
                    else
                    {
                        // In the two-row case, row 0 is always counted as Tai whatever its Type,
                        // and rows after index 1 are ignored. Integer division truncates; for
                        // example, counts 1 and 2 give 100/3 = 33 for Tai and 67 for Xiu.
                        jackpots.percentTai = (jackpotRates[0].Count * multi) / (jackpotRates[0].Count + jackpotRates[1].Count);
                        jackpots.percentXiu =100- jackpots.percentTai;
                    }
                }

                // The total is read only after both list calls on the same helper have finished.
                jackpots.Total = ConvertUtil.ToInt(parameters[2].Value);

                // Makes one extra SP_Jackpot_Detail call per jackpot session, all on the same open
                // helper.
                for(int i=0;i<list.Count;i++)
                {
                    List<SqlParameter> parametersDetail = new List<SqlParameter>();
                    parametersDetail.Add(new SqlParameter("@_Session_Id", list[i].session));
                    List<JackpotDetailUser> users = dbhelper.GetListSP<JackpotDetailUser>("SP_Jackpot_Detail", parametersDetail.ToArray());
                    list[i].vinhDanh = new List<JackpotDetailUser>();
                    // Merges repeated nicknames. The first row for a name is kept in vinhDanh with
                    // a map value of 0, and the coin of each later row for that name is added to
                    // the map.
                    Dictionary<string, long> map = new Dictionary<string, long>();
                    for (int j=0;j<users.Count;j++)
                    {
                        if (!map.ContainsKey(users[j].nickname))
                        {
                            map[users[j].nickname] = 0;
                            list[i].vinhDanh.Add(users[j]);
                        }
                        else
                        {
                            map[users[j].nickname] += users[j].coin;
                        }
                    }

                    for(int j=0;j<list[i].vinhDanh.Count; j++)
                    {
                        // Adds the summed later coins onto the kept first row. For example, rows A
                        // 100, B 50, A 30 give map A=30 and B=0, so the result is A 130 and B 50.
                        list[i].vinhDanh[j].coin += map[list[i].vinhDanh[j].nickname];
                    }

                    // Sorts the merged winners by coin, largest first. Entries with equal coin
                    // keep their order of first appearance.
                    list[i].vinhDanh = list[i].vinhDanh.OrderByDescending(a => a.coin).ToList();
                }

                // The list is attached only here, so after an exception jackpots.list keeps
                // whatever JackpotsHis set it to.
                jackpots.list = list;

                return jackpots;
            }
            catch (Exception ex)
            {
                NLogManager.PublishException(ex);
            }
            finally
            {
                if (dbhelper != null)
                    dbhelper.Close();
            }

            // Reached only after an exception. It returns the object with whichever fields were
            // filled before the failure.
            return jackpots;
        }

        #endregion
    }
}
