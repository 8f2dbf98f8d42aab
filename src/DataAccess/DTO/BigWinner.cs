/*
 * Holds a winner's user name, award amount and service ID.
 */
namespace Md5LuckyDice.Server.DataAccess.DTO
{
    public class BigWinner
    {
        public string UserName { get; set; }
        public long Award { get; set; }
        public int ServiceID { get; set; }
    }
}
