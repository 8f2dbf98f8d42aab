/*
 * Holds a page of JackpotDetail rows with a total, a page number starting at 1, and Tài/Xỉu
 * percentages that default to 50 each.
 */
using System.Collections.Generic;

namespace Md5LuckyDice.Server.DataAccess.DTO
{
    public class JackpotsHis
    {
        public long percentTai { get; set; } = 50;

        public long percentXiu { get; set; } = 50;

        public int Total = 0;

        public int Page = 1;

        public List<JackpotDetail> list = new List<JackpotDetail>();
    }
}
