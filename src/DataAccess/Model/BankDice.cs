namespace Md5LuckyDice.Server.DataAccess.Model
{
    public class BankDice
    {
        public long Bank { get; set; }
        public long BankJackpot { get; set; }

        /// <summary>
        /// Rate hengje
        /// </summary>
        public int Rate { get; set; } = 95;
        /// <summary>
        /// Rate dòng tiền
        /// </summary>
        public int RateBank { get; set; } = 50;
        /// <summary>
        /// Rate số tiền cược
        /// </summary>
        public int RateBet { get; set; } = 50;
        /// <summary>
        /// Rate tiền cược jack
        /// </summary>
        public int RateBankJackpot { get; set; } = 10;
        /// <summary>
        /// Rate jack tại
        /// </summary>
        public int RateJackpot { get; set; } = 30;
        public int RandomJackpot { get; set; } = 100;

        public void Sum(long _Bank)
        {
            Bank += _Bank;
        }
        public void IncBankJackpot(long Coin )
        {
            // Multiplies before dividing, so integer division truncates only once. 1234 coins at
            // rate 10 adds 123.
            BankJackpot += Coin * RateBankJackpot/100; 
        }
        public string ToStringData()
        {
            // The output is pipe-separated in this fixed order. BankJackpot comes after
            // RateJackpot, not after Bank.
            return Bank + "|"+ Rate+"|"+ RateBank+"|"+ RateBet+"|"+ RateBankJackpot + "|" + RateJackpot+"|"+ BankJackpot+"|"+RandomJackpot;
        }
    }
}
