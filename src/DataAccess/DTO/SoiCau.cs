namespace Md5LuckyDice.Server.DataAccess.DTO
{
    /// <summary>
    /// A finished session and its three dice.
    /// </summary>
    public class SoiCau
    {
        public long SessionID { get; set; }
        public int Dice1 { get; set; }
        public int Dice2 { get; set; }
        public int Dice3 { get; set; }
    }
}
