/*
 * Holds a three-dice roll that is either drawn through RandomUtil or set explicitly, and can be
 * copied through Clone.
 */
using System;

using TraditionGame.Utilities.Utils;

namespace Md5LuckyDice.Server.DataAccess.DTO
{
    public class DiceResult : ICloneable
    {
        public int Dice1 { get; private set; }
        public int Dice2 { get; private set; }
        public int Dice3 { get; private set; }

        public DiceResult()
        {
            ClearResult();
        }

        public void ClearResult()
        {
            // -1 on every die marks the roll as empty, and History.SetResult returns an empty
            // string for such values.
            Dice2 = Dice3 = Dice1 = -1;
        }

        /// <summary>
        /// Random Result
        /// </summary>
        public void GetNewResult()
        {
            // Each die is 1 plus RandomUtil.NextByte(6), so a zero from NextByte becomes face 1.
            Dice1 = 1 + RandomUtil.NextByte(6);
            Dice2 = 1 + RandomUtil.NextByte(6);
            Dice3 = 1 + RandomUtil.NextByte(6);
        }

        public void GetNewResult(int dice1, int dice2, int dice3)
        {
            Dice1 = dice1;
            Dice2 = dice2;
            Dice3 = dice3;
        }

        public object Clone()
        {
            // The three dice are ints, so the copy keeps its values when this instance is rolled
            // again.
            return MemberwiseClone();
        }
    }
}
