/*
 * Tracks, for one dice combination, a counter that cycles up to Rate times a factor; the factor is
 * 100 normally and 10000 for triple 1 or triple 6.
 */
namespace Md5LuckyDice.Server.DataAccess.Model
{
    public class DefaultDice
    {
        public int Count = 0;
        public int XX1 { get; set; }
        public int XX2 { get; set; }
        public int XX3 { get; set; }
        public int Tong { get; set; }
        public bool IsXiu { get; set; }

        public int Rate { get; set; }
        public int Index { get; set; }

        /// <summary>
        /// Count rises by one per call until it reaches the threshold, and the next call resets it
        /// to 0. For example, a non-jackpot with Rate 2 counts from 0 to 200, so one full cycle
        /// takes 201 calls.
        /// </summary>
        public void Update()
        {
            int factor = 100;
            if(IsJackpot())
            {
                factor = 10000;
            }
            if (Count >= Rate * factor)
            {
                Count = 0;
                return;
            }
            ++Count;
        }
        // Đếm còn bao nhiêu trước khi quay đến lần jack
        public int GetCountRate()
        {
            int factor = 100;
            if (IsJackpot())
            {
                factor = 10000;
            }
            // For example, triple 6 with Rate 1 and Count 500 returns 10000 − 500 = 9500. The
            // result is negative if Rate is lowered below what Count already reached.
            return Rate * factor - Count;
        }

        public bool IsJackpot()
        {
            return (XX1 == 1 && XX2 == 1 && XX3 == 1) || (XX1 == 6 && XX2 == 6 && XX3 == 6);
        }
    }
}
