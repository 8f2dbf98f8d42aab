-- MariaDB (10.11) schema for the stored procedures called by Md5LuckyDiceDAOImpl.cs
-- (SQL Server isn't available here). Re-runnable: keeps data, replaces procedures.
-- Sides: 0 = Tài (dice total > 10), 1 = Xỉu (total <= 10). Money is BIGINT.
CREATE DATABASE IF NOT EXISTS md5luckydice CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci;
USE md5luckydice;

-- accounts: players (added by hand / tests); Balance is debited by bets, credited by awards.
CREATE TABLE IF NOT EXISTS accounts (
  AccountID BIGINT PRIMARY KEY, Nickname VARCHAR(50) NOT NULL, Balance BIGINT NOT NULL DEFAULT 0
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
-- sessions: one row per round; Status 0 open, 1 settled.
CREATE TABLE IF NOT EXISTS sessions (
  SessionID BIGINT AUTO_INCREMENT PRIMARY KEY, Md5Hash VARCHAR(255) NULL, Md5Content VARCHAR(255) NULL,
  FirstDice INT NOT NULL DEFAULT 0, SecondDice INT NOT NULL DEFAULT 0, ThirdDice INT NOT NULL DEFAULT 0,
  Info VARCHAR(255) NULL, Jackpot BIGINT NOT NULL DEFAULT 0, Status TINYINT NOT NULL DEFAULT 0,
  CreateTime DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP, FinishTime DATETIME NULL, KEY (Status)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
-- bets: every bet row; IsBot=1 rows are bot bets (AccountID = BotId, not an account).
CREATE TABLE IF NOT EXISTS bets (
  BetID BIGINT AUTO_INCREMENT PRIMARY KEY, SessionID BIGINT NOT NULL, AccountID BIGINT NOT NULL,
  Nickname VARCHAR(50) NOT NULL DEFAULT '', IsBot TINYINT NOT NULL DEFAULT 0, BetSide INT NOT NULL,
  Amount BIGINT NOT NULL, Award BIGINT NOT NULL DEFAULT 0, Refund BIGINT NOT NULL DEFAULT 0,
  CreateTime DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP, KEY (SessionID), KEY (AccountID, IsBot)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
-- blacklist: accounts blocked from betting.
CREATE TABLE IF NOT EXISTS blacklist (AccountID BIGINT PRIMARY KEY) ENGINE=InnoDB;
-- bots: bot players; Kind 1 normal, 2 top.
CREATE TABLE IF NOT EXISTS bots (
  BotId INT PRIMARY KEY, BotName VARCHAR(50) NOT NULL, StyleSetId INT NOT NULL DEFAULT 0,
  Side INT NOT NULL DEFAULT 0, Amount BIGINT NOT NULL DEFAULT 0, RangeValues VARCHAR(255) NOT NULL DEFAULT '',
  Kind TINYINT NOT NULL DEFAULT 1, IsActive TINYINT NOT NULL DEFAULT 1
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
-- bot_bank: one row (ID 1), the fund bots bet from.
CREATE TABLE IF NOT EXISTS bot_bank (ID TINYINT PRIMARY KEY, PrizeValue BIGINT NOT NULL) ENGINE=InnoDB;
INSERT IGNORE INTO bot_bank (ID, PrizeValue) VALUES (1, 1000000000);
-- manual_dice: dice an operator sets for a session.
CREATE TABLE IF NOT EXISTS manual_dice (
  SessionID BIGINT PRIMARY KEY, FirstDice INT NOT NULL, SecondDice INT NOT NULL, ThirdDice INT NOT NULL
) ENGINE=InnoDB;
-- account_cords: each account's current streak; CordWinOrLost 1 win, 2 lose.
CREATE TABLE IF NOT EXISTS account_cords (
  AccountID BIGINT PRIMARY KEY, CountCord INT NOT NULL DEFAULT 0, CordWinOrLost INT NOT NULL DEFAULT 0
) ENGINE=InnoDB;
-- event_config: streak event per kind (1 win, 2 lose): streak Goal and PrizeValue.
CREATE TABLE IF NOT EXISTS event_config (
  CordWinOrLost INT PRIMARY KEY, Goal INT NOT NULL, PrizeValue BIGINT NOT NULL, IsActive TINYINT NOT NULL DEFAULT 1
) ENGINE=InnoDB;
INSERT IGNORE INTO event_config VALUES (1, 10, 1000000, 1), (2, 10, 1000000, 1);
-- event_periods: streak event periods per kind; the open one (IsClosed 0) is current.
CREATE TABLE IF NOT EXISTS event_periods (
  RecallCode INT AUTO_INCREMENT PRIMARY KEY, CordWinOrLost INT NOT NULL, Turn INT NOT NULL DEFAULT 1,
  RecallDate DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP, IsClosed TINYINT NOT NULL DEFAULT 0,
  CloseDate DATETIME NULL, KEY (CordWinOrLost, IsClosed)
) ENGINE=InnoDB;
INSERT IGNORE INTO event_periods (RecallCode, CordWinOrLost, Turn) VALUES (1, 1, 1), (2, 2, 1);
-- event_winners: accounts whose streak reached the goal, per period.
CREATE TABLE IF NOT EXISTS event_winners (
  ID BIGINT AUTO_INCREMENT PRIMARY KEY, RecallCode INT NOT NULL, CordWinOrLost INT NOT NULL,
  SessionID BIGINT NOT NULL, AccountID BIGINT NOT NULL, Nickname VARCHAR(50) NOT NULL DEFAULT '',
  CountCord INT NOT NULL, PrizeValue BIGINT NOT NULL, CreateTime DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  KEY (RecallCode), KEY (SessionID)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
-- jackpot_winners: one row per winning player bet of a jackpot session.
CREATE TABLE IF NOT EXISTS jackpot_winners (
  ID BIGINT AUTO_INCREMENT PRIMARY KEY, SessionID BIGINT NOT NULL, AccountID BIGINT NOT NULL,
  Nickname VARCHAR(50) NOT NULL DEFAULT '', Coin BIGINT NOT NULL, KEY (SessionID)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

DELIMITER //

-- Opens a new session; returns its id, status 1.
CREATE OR REPLACE PROCEDURE SP_CreateSession(OUT _SessionId BIGINT, OUT _ResponseStatus INT)
BEGIN
  INSERT INTO sessions (Status) VALUES (0);
  SET _SessionId = LAST_INSERT_ID(), _ResponseStatus = 1;
END//

-- Stores hash/content on the session and echoes them; status 1, -1 unknown session.
CREATE OR REPLACE PROCEDURE SP_CreateMd5hash(_SessionId BIGINT, _Md5Hash VARCHAR(255), _Md5Content VARCHAR(255),
  OUT _Md5Encrypt VARCHAR(255), OUT _Md5Decrypt VARCHAR(255), OUT _ResponseStatus INT)
BEGIN
  UPDATE sessions SET Md5Hash = _Md5Hash, Md5Content = _Md5Content WHERE SessionID = _SessionId;
  IF ROW_COUNT() = 0 AND NOT EXISTS (SELECT 1 FROM sessions WHERE SessionID = _SessionId) THEN
    SET _Md5Encrypt = '', _Md5Decrypt = '', _ResponseStatus = -1;
  ELSE
    SET _Md5Encrypt = _Md5Hash, _Md5Decrypt = _Md5Content, _ResponseStatus = 1;
  END IF;
END//

-- Player bet: -1 session unknown/settled, -4 bad side/amount (side not 0/1, amount <= 0),
-- -2 account unknown, -3 balance too small; else debits the stake atomically, records the bet, status 1.
CREATE OR REPLACE PROCEDURE SP_User_Bet(_SessionID BIGINT, _AccountID BIGINT, _ServiceID INT, _DeviceID INT,
  _ClientIP VARCHAR(255), _BetSide INT, _Amount BIGINT, _Nickname VARCHAR(255),
  OUT _Balance BIGINT, OUT _ResponseStatus INT)
proc: BEGIN
  DECLARE v_status INT DEFAULT NULL;
  DECLARE EXIT HANDLER FOR SQLEXCEPTION BEGIN ROLLBACK; RESIGNAL; END;
  SET _Balance = 0;
  START TRANSACTION;
  SELECT Status INTO v_status FROM sessions WHERE SessionID = _SessionID LOCK IN SHARE MODE;
  IF v_status IS NULL OR v_status <> 0 THEN SET _ResponseStatus = -1; ROLLBACK; LEAVE proc; END IF;
  IF _Amount IS NULL OR _Amount <= 0 OR _BetSide NOT IN (0, 1) THEN
    SET _ResponseStatus = -4; ROLLBACK; LEAVE proc; END IF;
  UPDATE accounts SET Balance = Balance - _Amount WHERE AccountID = _AccountID AND Balance >= _Amount;
  IF ROW_COUNT() = 0 THEN
    SET _ResponseStatus = IF(EXISTS (SELECT 1 FROM accounts WHERE AccountID = _AccountID), -3, -2);
    ROLLBACK; LEAVE proc;
  END IF;
  INSERT INTO bets (SessionID, AccountID, Nickname, IsBot, BetSide, Amount)
    VALUES (_SessionID, _AccountID, COALESCE(_Nickname, ''), 0, _BetSide, _Amount);
  SELECT Balance INTO _Balance FROM accounts WHERE AccountID = _AccountID;
  COMMIT;
  SET _ResponseStatus = 1;
END//

-- Settles an open session (status 1, -1 unknown/settled): side 0 if total > 10 else 1; each winning
-- bet gets Award = 2 x Amount (stake back + equal win) credited to players; _Jackpot > 0 is split among
-- winning player bets pro rata to stake (integer), credited and logged; streaks by net result
-- (win if awards > stakes, lose if <, unchanged if equal); bots' awards go back to the bet bank;
-- _FundAdd = bots' awards - bots' stakes.
CREATE OR REPLACE PROCEDURE SP_FinishSession(_SessionID BIGINT, _FirstDice INT, _SecondDice INT, _ThirdDice INT,
  OUT _ResponseStatus INT, _Info VARCHAR(255), _Jackpot BIGINT, OUT _FundAdd BIGINT)
proc: BEGIN
  DECLARE v_status INT DEFAULT NULL;
  DECLARE v_side INT;
  DECLARE v_total DECIMAL(38,0);
  DECLARE EXIT HANDLER FOR SQLEXCEPTION BEGIN ROLLBACK; RESIGNAL; END;
  SET _FundAdd = 0;
  START TRANSACTION;
  SELECT Status INTO v_status FROM sessions WHERE SessionID = _SessionID FOR UPDATE;
  IF v_status IS NULL OR v_status <> 0 THEN SET _ResponseStatus = -1; ROLLBACK; LEAVE proc; END IF;
  SET v_side = IF(_FirstDice + _SecondDice + _ThirdDice > 10, 0, 1);
  UPDATE sessions SET FirstDice = _FirstDice, SecondDice = _SecondDice, ThirdDice = _ThirdDice,
    Info = _Info, Jackpot = GREATEST(COALESCE(_Jackpot, 0), 0), Status = 1, FinishTime = NOW()
    WHERE SessionID = _SessionID;
  UPDATE bets SET Award = IF(BetSide = v_side, 2 * Amount, 0) WHERE SessionID = _SessionID;
  UPDATE accounts a JOIN (SELECT AccountID, SUM(Award) s FROM bets
      WHERE SessionID = _SessionID AND IsBot = 0 AND Award > 0 GROUP BY AccountID) w ON w.AccountID = a.AccountID
    SET a.Balance = a.Balance + w.s;
  IF _Jackpot > 0 THEN
    SELECT SUM(Amount) INTO v_total FROM bets WHERE SessionID = _SessionID AND IsBot = 0 AND BetSide = v_side;
    IF v_total > 0 THEN
      INSERT INTO jackpot_winners (SessionID, AccountID, Nickname, Coin)
        SELECT SessionID, AccountID, Nickname, FLOOR(CAST(_Jackpot AS DECIMAL(38,0)) * Amount / v_total)
        FROM bets WHERE SessionID = _SessionID AND IsBot = 0 AND BetSide = v_side ORDER BY BetID;
      UPDATE accounts a JOIN (SELECT AccountID, SUM(Coin) s FROM jackpot_winners
          WHERE SessionID = _SessionID GROUP BY AccountID) j ON j.AccountID = a.AccountID
        SET a.Balance = a.Balance + j.s;
    END IF;
  END IF;
  INSERT INTO account_cords (AccountID, CountCord, CordWinOrLost)
    SELECT AccountID, 1, IF(SUM(Award) > SUM(Amount), 1, 2) FROM bets
    WHERE SessionID = _SessionID AND IsBot = 0 GROUP BY AccountID HAVING SUM(Award) <> SUM(Amount)
  ON DUPLICATE KEY UPDATE CountCord = IF(CordWinOrLost = VALUES(CordWinOrLost), CountCord + 1, 1),
    CordWinOrLost = VALUES(CordWinOrLost);
  SELECT COALESCE(SUM(Award - Amount), 0), COALESCE(SUM(Award), 0) INTO _FundAdd, v_total
    FROM bets WHERE SessionID = _SessionID AND IsBot = 1;
  UPDATE bot_bank SET PrizeValue = PrizeValue + v_total WHERE ID = 1;
  COMMIT;
  SET _ResponseStatus = 1;
END//

-- Per account of the session: Award = bet awards + jackpot share (> 0 only), current Balance.
CREATE OR REPLACE PROCEDURE SP_AwardSession(_SessionID BIGINT, _ServiceID INT)
BEGIN
  SELECT t.AccountID, CAST(SUM(t.Award) AS SIGNED) AS Award, a.Balance
  FROM (SELECT AccountID, Award FROM bets WHERE SessionID = _SessionID AND IsBot = 0 AND Award > 0
        UNION ALL SELECT AccountID, Coin FROM jackpot_winners WHERE SessionID = _SessionID) t
  JOIN accounts a ON a.AccountID = t.AccountID
  GROUP BY t.AccountID, a.Balance HAVING SUM(t.Award) > 0;
END//

-- First blacklisted account id, 0 when none.
CREATE OR REPLACE PROCEDURE SP_User_BlackList(OUT _AccountID BIGINT)
BEGIN
  SET _AccountID = COALESCE((SELECT MIN(AccountID) FROM blacklist), 0);
END//

-- Side with less money staked (players + bots); ties -> 0.
CREATE OR REPLACE PROCEDURE SP_Bot_Dice(_SessionID BIGINT, OUT _Side INT)
BEGIN
  SELECT IF(COALESCE(SUM(IF(BetSide = 0, Amount, 0)), 0) <= COALESCE(SUM(IF(BetSide = 1, Amount, 0)), 0), 0, 1)
    INTO _Side FROM bets WHERE SessionID = _SessionID;
END//

-- Latest settled sessions' dice, newest first.
CREATE OR REPLACE PROCEDURE SP_GetSoiCau(_TopCount INT)
BEGIN
  SELECT SessionID, FirstDice AS Dice1, SecondDice AS Dice2, ThirdDice AS Dice3
  FROM sessions WHERE Status = 1 ORDER BY SessionID DESC LIMIT _TopCount;
END//

-- Top 20 player bets by award in settled sessions.
CREATE OR REPLACE PROCEDURE SP_Rank()
BEGIN
  SELECT b.Nickname AS UserName, b.Award, 1 AS ServiceID
  FROM bets b JOIN sessions s ON s.SessionID = b.SessionID AND s.Status = 1
  WHERE b.IsBot = 0 AND b.Award > 0 ORDER BY b.Award DESC, b.BetID DESC LIMIT 20;
END//

-- All bets of the session, bots included, in bet order.
CREATE OR REPLACE PROCEDURE SP_SessionInfo(_SessionID BIGINT)
BEGIN
  SELECT Nickname, BetSide, Amount, Award, Refund, CreateTime FROM bets
  WHERE SessionID = _SessionID ORDER BY BetID;
END//

-- Hash; content only once settled; distinct bettors (players + bots) per side (Odd = 1 Xỉu, Even = 0 Tài).
CREATE OR REPLACE PROCEDURE SP_HashSessionInfo(_SessionID BIGINT)
BEGIN
  SELECT s.Md5Hash AS Md5Encrypt, IF(s.Status = 1, s.Md5Content, '') AS Md5Decrypt,
    (SELECT COUNT(DISTINCT IsBot, AccountID) FROM bets WHERE SessionID = s.SessionID AND BetSide = 1) AS TotalAccountOdd,
    (SELECT COUNT(DISTINCT IsBot, AccountID) FROM bets WHERE SessionID = s.SessionID AND BetSide = 0) AS TotalAccountEven
  FROM sessions s WHERE s.SessionID = _SessionID;
END//

-- The account's bets newest first; dice 0 until the session is settled.
CREATE OR REPLACE PROCEDURE SP_TransactionHistory(_AccountID BIGINT, _TopCount INT)
BEGIN
  SELECT b.SessionID, b.BetSide, IF(s.Status = 1, s.FirstDice, 0) AS Dice1, IF(s.Status = 1, s.SecondDice, 0) AS Dice2,
    IF(s.Status = 1, s.ThirdDice, 0) AS Dice3, b.Amount AS Bet, b.Award, b.Refund, b.CreateTime
  FROM bets b JOIN sessions s ON s.SessionID = b.SessionID
  WHERE b.AccountID = _AccountID AND b.IsBot = 0 ORDER BY b.BetID DESC LIMIT _TopCount;
END//

-- Active normal bots (Kind 1).
CREATE OR REPLACE PROCEDURE SP_LD_MD5_ActiveBotNormal_Get()
BEGIN
  SELECT BotId, BotName, StyleSetId, Side, Amount, RangeValues FROM bots WHERE Kind = 1 AND IsActive = 1 ORDER BY BotId;
END//

-- Active top bots (Kind 2).
CREATE OR REPLACE PROCEDURE SP_LD_MD5_ActiveBotTop_Get()
BEGIN
  SELECT BotId, BotName, StyleSetId, Side, Amount, RangeValues FROM bots WHERE Kind = 2 AND IsActive = 1 ORDER BY BotId;
END//

-- What is left of the bots' bet bank.
CREATE OR REPLACE PROCEDURE SP_Check_BetBank(OUT _PrizeValue BIGINT)
BEGIN
  SET _PrizeValue = COALESCE((SELECT PrizeValue FROM bot_bank WHERE ID = 1), 0);
END//

-- Bot bet on an open session, paid from the bet bank: status 1; -1 session not open,
-- -2 bank short, -4 bad side/amount.
CREATE OR REPLACE PROCEDURE SP_LD_MD5_Bot_Bet(_SessionID BIGINT, _AccountID BIGINT, _BetSide INT, _Amount BIGINT,
  _Nickname VARCHAR(255), OUT _ResponseStatus INT, _BalanceIn BIGINT)
proc: BEGIN
  DECLARE v_status INT DEFAULT NULL;
  DECLARE EXIT HANDLER FOR SQLEXCEPTION BEGIN ROLLBACK; RESIGNAL; END;
  START TRANSACTION;
  SELECT Status INTO v_status FROM sessions WHERE SessionID = _SessionID LOCK IN SHARE MODE;
  IF v_status IS NULL OR v_status <> 0 THEN SET _ResponseStatus = -1; ROLLBACK; LEAVE proc; END IF;
  IF _Amount IS NULL OR _Amount <= 0 OR _BetSide NOT IN (0, 1) THEN
    SET _ResponseStatus = -4; ROLLBACK; LEAVE proc; END IF;
  UPDATE bot_bank SET PrizeValue = PrizeValue - _Amount WHERE ID = 1 AND PrizeValue >= _Amount;
  IF ROW_COUNT() = 0 THEN SET _ResponseStatus = -2; ROLLBACK; LEAVE proc; END IF;
  INSERT INTO bets (SessionID, AccountID, Nickname, IsBot, BetSide, Amount)
    VALUES (_SessionID, _AccountID, COALESCE(_Nickname, ''), 1, _BetSide, _Amount);
  COMMIT;
  SET _ResponseStatus = 1;
END//

-- Bets of normal bots (Kind 1) in the session.
CREATE OR REPLACE PROCEDURE SP_LD_MD5_BotNormalBet_Get(_SessionID BIGINT)
BEGIN
  SELECT b.SessionID, b.AccountID, b.BetSide, b.Amount, b.CreateTime AS BetTime
  FROM bets b JOIN bots o ON o.BotId = b.AccountID AND o.Kind = 1
  WHERE b.SessionID = _SessionID AND b.IsBot = 1 ORDER BY b.BetID;
END//

-- Operator-set dice for the session, else 0,0,0.
CREATE OR REPLACE PROCEDURE SP_Md5_Normal_Manual_Dice(_SessionID BIGINT, OUT _FirstDice INT, OUT _SecondDice INT, OUT _ThirdDice INT)
BEGIN
  SELECT COALESCE(MAX(FirstDice), 0), COALESCE(MAX(SecondDice), 0), COALESCE(MAX(ThirdDice), 0)
    INTO _FirstDice, _SecondDice, _ThirdDice FROM manual_dice WHERE SessionID = _SessionID;
END//

-- Account's streak (0,0 when none); _IsEvent 1 when any event kind is active.
CREATE OR REPLACE PROCEDURE SP_AccountCord_GetInfo(_AccountID BIGINT, OUT _CountCord INT, OUT _CordWinOrLost INT, OUT _IsEvent INT)
BEGIN
  SET _CountCord = COALESCE((SELECT CountCord FROM account_cords WHERE AccountID = _AccountID), 0);
  SET _CordWinOrLost = IF(_CountCord > 0, COALESCE((SELECT CordWinOrLost FROM account_cords WHERE AccountID = _AccountID), 0), 0);
  SET _IsEvent = IF(EXISTS (SELECT 1 FROM event_config WHERE IsActive = 1), 1, 0);
END//

-- After settlement: bettors of the session whose streak reached an active kind's goal win its prize
-- (credited, logged in the kind's open period, once per session/account/kind); flags say which kinds had new winners.
CREATE OR REPLACE PROCEDURE SP_Recall_Handle(_SessionID BIGINT, OUT _IsResetCordWin BIT, OUT _IsResetCordLost BIT)
proc: BEGIN
  DECLARE v_status INT DEFAULT NULL;
  DECLARE v_max BIGINT;
  DECLARE EXIT HANDLER FOR SQLEXCEPTION BEGIN ROLLBACK; RESIGNAL; END;
  SET _IsResetCordWin = 0, _IsResetCordLost = 0;
  START TRANSACTION;
  SELECT Status INTO v_status FROM sessions WHERE SessionID = _SessionID FOR UPDATE;
  IF v_status IS NULL OR v_status <> 1 THEN ROLLBACK; LEAVE proc; END IF;
  INSERT INTO event_periods (CordWinOrLost, Turn) SELECT e.CordWinOrLost, 1 FROM event_config e
    WHERE NOT EXISTS (SELECT 1 FROM event_periods p WHERE p.CordWinOrLost = e.CordWinOrLost AND p.IsClosed = 0);
  SELECT COUNT(*) INTO v_max FROM accounts   -- lock prize receivers first (avoids S->X upgrade deadlocks)
    WHERE AccountID IN (SELECT AccountID FROM bets WHERE SessionID = _SessionID AND IsBot = 0) FOR UPDATE;
  SELECT COALESCE(MAX(ID), 0) INTO v_max FROM event_winners;
  INSERT INTO event_winners (RecallCode, CordWinOrLost, SessionID, AccountID, Nickname, CountCord, PrizeValue)
    SELECT (SELECT MAX(p.RecallCode) FROM event_periods p WHERE p.CordWinOrLost = c.CordWinOrLost AND p.IsClosed = 0),
      c.CordWinOrLost, _SessionID, c.AccountID, a.Nickname, c.CountCord, e.PrizeValue
    FROM account_cords c
    JOIN event_config e ON e.CordWinOrLost = c.CordWinOrLost AND e.IsActive = 1 AND c.CountCord >= e.Goal
    JOIN accounts a ON a.AccountID = c.AccountID
    WHERE c.AccountID IN (SELECT AccountID FROM bets WHERE SessionID = _SessionID AND IsBot = 0)
      AND NOT EXISTS (SELECT 1 FROM event_winners w WHERE w.SessionID = _SessionID
                      AND w.AccountID = c.AccountID AND w.CordWinOrLost = c.CordWinOrLost)
    ORDER BY c.AccountID;
  UPDATE accounts a JOIN (SELECT AccountID, SUM(PrizeValue) s FROM event_winners
      WHERE ID > v_max AND SessionID = _SessionID GROUP BY AccountID) w ON w.AccountID = a.AccountID
    SET a.Balance = a.Balance + w.s;
  SET _IsResetCordWin = EXISTS (SELECT 1 FROM event_winners WHERE ID > v_max AND SessionID = _SessionID AND CordWinOrLost = 1);
  SET _IsResetCordLost = EXISTS (SELECT 1 FROM event_winners WHERE ID > v_max AND SessionID = _SessionID AND CordWinOrLost = 2);
  COMMIT;
END//

-- Event winners of the session (AccountID, PrizeValue, Balance); outs: first win-kind and lose-kind winner (NULL/0 when none).
CREATE OR REPLACE PROCEDURE SP_RecallSession(_SessionID BIGINT, OUT _DisplayNameWin VARCHAR(50), OUT _PrizeValueWin BIGINT,
  OUT _DisplayNameLost VARCHAR(50), OUT _PrizeValueLost BIGINT)
BEGIN
  DECLARE v_win BIGINT DEFAULT (SELECT MIN(ID) FROM event_winners WHERE SessionID = _SessionID AND CordWinOrLost = 1);
  DECLARE v_lost BIGINT DEFAULT (SELECT MIN(ID) FROM event_winners WHERE SessionID = _SessionID AND CordWinOrLost = 2);
  SET _DisplayNameWin = (SELECT Nickname FROM event_winners WHERE ID = v_win),
    _PrizeValueWin = COALESCE((SELECT PrizeValue FROM event_winners WHERE ID = v_win), 0),
    _DisplayNameLost = (SELECT Nickname FROM event_winners WHERE ID = v_lost),
    _PrizeValueLost = COALESCE((SELECT PrizeValue FROM event_winners WHERE ID = v_lost), 0);
  SELECT w.AccountID, w.PrizeValue, a.Balance FROM event_winners w JOIN accounts a ON a.AccountID = w.AccountID
    WHERE w.SessionID = _SessionID ORDER BY w.ID;
END//

-- Deletes all streaks of the kind, closes its open period and opens the next (Turn + 1); status 1, -1 bad kind.
CREATE OR REPLACE PROCEDURE SP_AccountCord_Reset(_CordWinOrLost INT, OUT _ResponseStatus INT)
proc: BEGIN
  DECLARE v_turn INT;
  DECLARE EXIT HANDLER FOR SQLEXCEPTION BEGIN ROLLBACK; RESIGNAL; END;
  IF _CordWinOrLost NOT IN (1, 2) THEN SET _ResponseStatus = -1; LEAVE proc; END IF;
  START TRANSACTION;
  DELETE FROM account_cords WHERE CordWinOrLost = _CordWinOrLost;
  SELECT COALESCE(MAX(Turn), 0) + 1 INTO v_turn FROM event_periods WHERE CordWinOrLost = _CordWinOrLost FOR UPDATE;
  UPDATE event_periods SET IsClosed = 1, CloseDate = NOW() WHERE CordWinOrLost = _CordWinOrLost AND IsClosed = 0;
  INSERT INTO event_periods (CordWinOrLost, Turn) VALUES (_CordWinOrLost, v_turn);
  COMMIT;
  SET _ResponseStatus = 1;
END//

-- All periods (open and closed), newest first; RecallDate = close time, or start time while open.
CREATE OR REPLACE PROCEDURE SP_RecallInfo_GetList()
BEGIN
  SELECT COALESCE(CloseDate, RecallDate) AS RecallDate, Turn, CordWinOrLost, RecallCode
  FROM event_periods ORDER BY RecallCode DESC;
END//

-- Period's winners of the kind ranked by prize, CountCord (top N; _RecallCode <= 0 = open period);
-- outs: caller's rank (0 if not a winner), CountCord (else current streak of that kind) and prize.
CREATE OR REPLACE PROCEDURE SP_RecallHonors_GetList(_TopCount INT, _CordWinOrLost INT, _RecallCode INT, _AccountID BIGINT,
  OUT _CountCord INT, OUT _TopNo INT, OUT _PrizeValue BIGINT)
BEGIN
  DECLARE v_code INT DEFAULT _RecallCode;
  IF v_code IS NULL OR v_code <= 0 THEN
    SET v_code = COALESCE((SELECT MAX(RecallCode) FROM event_periods WHERE CordWinOrLost = _CordWinOrLost AND IsClosed = 0), 0);
  END IF;
  CREATE OR REPLACE TEMPORARY TABLE tmp_honors (NumberOrdinal INT, AccountID BIGINT, PrizeValue BIGINT,
    GameAccountName VARCHAR(50), CountCord INT) ENGINE=MEMORY;
  INSERT INTO tmp_honors SELECT ROW_NUMBER() OVER (ORDER BY PrizeValue DESC, CountCord DESC, ID), AccountID,
    PrizeValue, Nickname, CountCord FROM event_winners WHERE RecallCode = v_code AND CordWinOrLost = _CordWinOrLost;
  SET _TopNo = COALESCE((SELECT MIN(NumberOrdinal) FROM tmp_honors WHERE AccountID = _AccountID), 0);
  SET _PrizeValue = COALESCE((SELECT PrizeValue FROM tmp_honors WHERE NumberOrdinal = _TopNo), 0);
  SET _CountCord = COALESCE((SELECT CountCord FROM tmp_honors WHERE NumberOrdinal = _TopNo),
    (SELECT CountCord FROM account_cords WHERE AccountID = _AccountID AND CordWinOrLost = _CordWinOrLost), 0);
  SELECT NumberOrdinal, PrizeValue, GameAccountName, CountCord, 1 AS ServiceID
    FROM tmp_honors ORDER BY NumberOrdinal LIMIT _TopCount;
  DROP TEMPORARY TABLE tmp_honors;
END//

-- Settled sessions with Jackpot > 0, newest first, rows START_ROW (1-based) .. START_ROW+MAX_ROWS-1;
-- totals include bots (Odd = side 1 Xỉu, Even = side 0 Tài); _TotalRecord = count.
CREATE OR REPLACE PROCEDURE SP_Jackpot_Session(START_ROW INT, MAX_ROWS INT, OUT _TotalRecord INT)
BEGIN
  DECLARE v_off INT DEFAULT GREATEST(COALESCE(START_ROW, 1) - 1, 0);
  DECLARE v_max INT DEFAULT GREATEST(COALESCE(MAX_ROWS, 10), 0);
  SELECT COUNT(*) INTO _TotalRecord FROM sessions WHERE Status = 1 AND Jackpot > 0;
  SELECT s.SessionID AS SessionId, s.CreateTime AS CreatedDate,
    (SELECT COUNT(DISTINCT IsBot, AccountID) FROM bets WHERE SessionID = s.SessionID AND BetSide = 1) AS TotalAccountOdd,
    (SELECT COUNT(DISTINCT IsBot, AccountID) FROM bets WHERE SessionID = s.SessionID AND BetSide = 0) AS TotalAccountEven,
    CAST(COALESCE((SELECT SUM(Amount) FROM bets WHERE SessionID = s.SessionID AND BetSide = 1), 0) AS SIGNED) AS TotalMoneyOdd,
    CAST(COALESCE((SELECT SUM(Amount) FROM bets WHERE SessionID = s.SessionID AND BetSide = 0), 0) AS SIGNED) AS TotalMoneyEven,
    s.FirstDice, s.SecondDice, s.ThirdDice, s.Jackpot
  FROM sessions s WHERE s.Status = 1 AND s.Jackpot > 0 ORDER BY s.SessionID DESC LIMIT v_off, v_max;
END//

-- Jackpot sessions per triple (Type = the die of triple 6 or triple 1), Type 6 first; only types that occurred.
CREATE OR REPLACE PROCEDURE SP_Jackpot_Rate()
BEGIN
  SELECT FirstDice AS Type, COUNT(*) AS Count FROM sessions
  WHERE Status = 1 AND Jackpot > 0 AND FirstDice IN (1, 6) AND SecondDice = FirstDice AND ThirdDice = FirstDice
  GROUP BY FirstDice ORDER BY FirstDice DESC;
END//

-- Jackpot winners of the session (one row per winning bet): nickname, coin.
CREATE OR REPLACE PROCEDURE SP_Jackpot_Detail(_Session_Id BIGINT)
BEGIN
  SELECT Nickname AS nickname, Coin AS coin FROM jackpot_winners WHERE SessionID = _Session_Id ORDER BY ID;
END//

DELIMITER ;
