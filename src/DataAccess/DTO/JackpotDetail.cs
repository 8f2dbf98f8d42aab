/*
 * Shapes one jackpot session for output. The PascalCase properties have private getters, so
 * outside code can only set them and reads them through the lowercase properties. Both result and
 * userCount depend on whether the dice sum equals 3, which only a 1-1-1 roll gives, and vinhDanh
 * holds the listed users.
 */
using System;
using System.Collections.Generic;

namespace Md5LuckyDice.Server.DataAccess.DTO
{
    public class JackpotDetail
    {
        // các field này chỉ dùng cục bộ trong server
        public long SessionId { private get; set; }

        public DateTime CreatedDate { private get; set; }

        public long TotalAccountOdd { private get; set; }

        public long TotalAccountEven { private get; set; }

        public long TotalMoneyOdd { private get; set; }

        public long TotalMoneyEven { private get; set; }

        // thông tin xúc xắc
        public int FirstDice { private get; set; }

        public int SecondDice { private get; set; }

        public int ThirdDice { private get; set; }

        // số tiền jackpot trúng
        public long Jackpot { private get; set; }

        // *** public fields
        public string session
        {
            get
            {
                // Concatenating with an empty string turns the number into text, so 12345 becomes
                // "12345".
                return SessionId + "";
            }
        }

        public DateTime time
        {
            get
            {
                return CreatedDate;
            }
        }

        // *** result: KQ xúc xắc chẵn lẻ, "Tài" hoặc "Xỉu"
        public string result
        {
            get
            {
                // Any sum but 3 gives "Tài", so 6-6-6, or dice left unset at 0, also give "Tài".
                if ((FirstDice + SecondDice + ThirdDice) != 3)
                {
                    return "Tài";
                }
                else
                {
                    return "Xỉu";
                }
            }
        }

        // user count chẵn lẻ
        public string userCount
        {
            get
            {
                // Follows the same test as result: 6-6-6 reports TotalAccountEven and 1-1-1
                // reports TotalAccountOdd.
                if ((FirstDice + SecondDice + ThirdDice) != 3)
                {
                    return TotalAccountEven.ToString();
                }
                else
                {
                    return TotalAccountOdd.ToString();
                }
            }
        }

        public long jackpot
        {
            get
            {
                return Jackpot;
            }
        }

        /// <summary>
        /// Starts empty, so users can be added without a null check.
        /// </summary>
        public List<JackpotDetailUser> vinhDanh = new List<JackpotDetailUser>();
    }

    /// <summary>
    /// One listed user as a nickname and a coin amount.
    /// </summary>
    public class JackpotDetailUser
    {
        public string nickname { get; set; }

        public long coin { get; set; }
    }
}
