/*
 * The concrete factory; CreateMd5LuckyDiceDAO returns a new Md5LuckyDiceDAOImpl on every call.
 */
using Md5LuckyDice.Server.DataAccess.DAO;
using Md5LuckyDice.Server.DataAccess.DAOImpl;

namespace Md5LuckyDice.Server.DataAccess.Factory
{
    public class Factory : AbstractFactory
	{
		public override IMd5LuckyDiceDAO CreateMd5LuckyDiceDAO()
		{
			return new Md5LuckyDiceDAOImpl();
		}
	}
}
