/*
 * Holds a session's Md5Encrypt and Md5Decrypt strings along with its odd and even account totals.
 */
namespace Md5LuckyDice.Server.DataAccess.DTO
{
    public class ResultSessionInfo
    {
        public string Md5Encrypt { get; set; }
        public string Md5Decrypt { get; set; }

        public long TotalAccountOdd { get; set; }
        public long TotalAccountEven { get; set; }
    }
}
