/*
 * Instance builds a new concrete Factory on each call, and that Factory creates the dice DAO. Any
 * exception while constructing it is rethrown as a generic Exception.
 */
using Md5LuckyDice.Server.DataAccess.DAO;

namespace Md5LuckyDice.Server.DataAccess.Factory
{
    public abstract class AbstractFactory
	{
		public abstract IMd5LuckyDiceDAO CreateMd5LuckyDiceDAO();

		public static AbstractFactory Instance()
		{
			try
			{
				return new Factory();
			}
			catch (System.Exception)
			{
				throw new System.Exception("Couldn't create AbstractDAOFactory: ");
			}
		}
	}
}
