// Stand-in for the maker's TraditionGame.Utilities DBHelper: runs stored procedures on MariaDB through MySqlConnector.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Reflection;
using MySqlConnector;

namespace TraditionGame.Utilities
{
    public class DBHelper
    {
        private readonly string _connectionString;
        private MySqlConnection _conn;

        public DBHelper(string connectionString) { _connectionString = connectionString; }

        public int ExecuteNonQuerySP(string name, params SqlParameter[] p) { return ExecuteNonQuerySP(name, 30, p); }

        public int ExecuteNonQuerySP(string name, int timeoutSeconds, params SqlParameter[] p)
        {
            using (var cmd = Command(name, timeoutSeconds, p))
            {
                int n = cmd.ExecuteNonQuery();
                CopyOutputs(cmd, p);
                return n;
            }
        }

        public List<T> GetListSP<T>(string name, params SqlParameter[] p)
        {
            var list = new List<T>();
            var props = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(x => x.GetSetMethod() != null && x.GetIndexParameters().Length == 0)
                .GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            using (var cmd = Command(name, 30, p))
            {
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        var item = Activator.CreateInstance<T>();
                        for (int i = 0; i < r.FieldCount; i++)
                        {
                            PropertyInfo prop;
                            if (r.IsDBNull(i) || !props.TryGetValue(r.GetName(i), out prop)) continue;
                            object v;
                            if (TryConvert(r.GetValue(i), prop.PropertyType, out v)) prop.SetValue(item, v);
                        }
                        list.Add(item);
                    }
                }
                CopyOutputs(cmd, p);
            }
            return list;
        }

        public void Close()
        {
            if (_conn != null) { _conn.Dispose(); _conn = null; }
        }

        private MySqlCommand Command(string name, int timeoutSeconds, SqlParameter[] p)
        {
            if (_conn == null) _conn = new MySqlConnection(_connectionString);
            if (_conn.State != ConnectionState.Open) _conn.Open();
            var cmd = new MySqlCommand(name, _conn) { CommandType = CommandType.StoredProcedure, CommandTimeout = timeoutSeconds };
            foreach (var sp in p ?? new SqlParameter[0])
            {
                cmd.Parameters.Add(new MySqlParameter(sp.ParameterName, sp.Value ?? DBNull.Value)
                {
                    Direction = sp.Direction, DbType = sp.DbType, Size = sp.Size
                });
            }
            return cmd;
        }

        private static void CopyOutputs(MySqlCommand cmd, SqlParameter[] p)
        {
            if (p == null) return;
            for (int i = 0; i < p.Length; i++)
                if (p[i].Direction != ParameterDirection.Input) p[i].Value = cmd.Parameters[i].Value ?? DBNull.Value;
        }

        private static bool TryConvert(object v, Type t, out object result)
        {
            result = null;
            var u = Nullable.GetUnderlyingType(t) ?? t;
            try
            {
                if (u.IsInstanceOfType(v)) result = v;
                else if (u == typeof(string)) result = Convert.ToString(v, CultureInfo.InvariantCulture);
                else if (u.IsEnum) result = Enum.ToObject(u, Convert.ChangeType(v, Enum.GetUnderlyingType(u), CultureInfo.InvariantCulture));
                else if (v is IConvertible && typeof(IConvertible).IsAssignableFrom(u)) result = Convert.ChangeType(v, u, CultureInfo.InvariantCulture);
                else return false;
                return true;
            }
            catch (Exception e) when (e is InvalidCastException || e is FormatException || e is OverflowException)
            {
                return false;
            }
        }
    }
}
