/*
 * Builds and runs parameterized INSERT and UPDATE statements on one MySqlCommand that the caller
 * hands in and whose connection must already be open. Table and column names are pasted into the
 * SQL text between backticks, while every value becomes a numbered parameter made by
 * AddParameters. BeginTransaction attaches a new transaction to the command, so Commit and
 * Rollback work only after it has been called. LastInsertRowId reads the id that the command's
 * most recent insert left behind.
 */
using System.Collections.Generic;
using System.Linq;
using MySql.Data.MySqlClient;

namespace MySql.Data.Helper
{
    /// <summary>
    /// 在已打开连接的命令上执行插入和更新
    /// </summary>
    public class MySqlHelper
    {
        private MySqlCommand cmd;

        public MySqlHelper(MySqlCommand cmd)
        {
            this.cmd = cmd;
        }

        public void BeginTransaction()
        {
            cmd.Transaction = cmd.Connection.BeginTransaction();
        }

        public void Commit()
        {
            cmd.Transaction.Commit();
        }

        public void Rollback()
        {
            cmd.Transaction.Rollback();
        }

        public void Insert(string tableName, Dictionary<string, object> dic)
        {
            // Clearing first keeps parameters from an earlier Insert or Update from being sent
            // with this statement.
            cmd.Parameters.Clear();
            List<string> names = AddParameters(dic, "@v");
            cmd.CommandText = "insert into `" + tableName + "` (`" + string.Join("`, `", dic.Keys) + "`) values (" + string.Join(", ", names) + ")";
            cmd.ExecuteNonQuery();
        }

        public void Update(string tableName, Dictionary<string, object> dic, Dictionary<string, object> dicCondition)
        {
            cmd.Parameters.Clear();
            // The names list follows the same enumeration order as dic.Keys, which is what lets
            // the index i below pair each column with its parameter.
            List<string> names = AddParameters(dic, "@v");
            // The distinct prefixes @v and @c keep set values and condition values from sharing a
            // parameter name.
            List<string> conditionNames = AddParameters(dicCondition, "@c");
            // Example: dic {status, Qaerga} and dicCondition {Qaerdan, Subject} give "update
            // `Pochta` set `status` = @v0, `Qaerga` = @v1 where `Qaerdan` = @c0 and `Subject` =
            // @c1".
            cmd.CommandText = "update `" + tableName + "` set " + string.Join(", ", dic.Keys.Select((key, i) => "`" + key + "` = " + names[i]))
                + " where " + string.Join(" and ", dicCondition.Keys.Select((key, i) => "`" + key + "` = " + conditionNames[i]));
            cmd.ExecuteNonQuery();
        }

        public long LastInsertRowId()
        {
            return cmd.LastInsertedId;
        }

        private List<string> AddParameters(Dictionary<string, object> dic, string prefix)
        {
            List<string> names = new List<string>();
            foreach (KeyValuePair<string, object> pair in dic)
            {
                // The suffix is the running count, so the names come out as @v0, @v1, @v2 in
                // dictionary order.
                string name = prefix + names.Count;
                cmd.Parameters.AddWithValue(name, pair.Value);
                names.Add(name);
            }
            return names;
        }
    }
}
