/*
 * Stores ledger actions in the `action` table and reads them back for one account within one
 * transaction. Create inserts a row that belongs to no transaction yet and keeps the generated id.
 * The transaction's Add method later uses that id to set transaction_id on the row. Retrieve is
 * lazy and rebuilds actions from rows matching both the account number and the transaction id.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MySql.Data.MySqlClient;
using monengine4net;
using monengine4net.Provider;

namespace Accountability4net.MySQLDbProvider
{
    ///<summary>
    /// MySql database adapter for IAction
    ///</summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix")]
    public class MySQLDbAction : BaseAction
    {
        /// <summary>
        /// Generated key of the action row; zero until Create or Retrieve sets it.
        /// </summary>
        private long id_;
        private MySQLDbProvider provider_;

        ///<summary>
        /// MySqlCommand adapter constructor
        ///</summary>
        public MySQLDbAction(MySQLDbProvider provider, ActionType type, IAccount account, decimal amount)
            : base(type, account, amount)
        {
            provider_ = provider;
        }

        ///<summary>
        /// Creates a new action
        ///</summary>
        ///<param name="type"></param>
        ///<param name="account"></param>
        ///<param name="amount"></param>
        ///<returns></returns>
        public static MySQLDbAction Create(MySQLDbProvider provider, ActionType type, IAccount account, decimal amount)
        {
            MySQLDbAction action = new MySQLDbAction(provider, type, account, amount);

            // transaction_id is not written here, so the row is unlinked until the action is added
            // to a transaction.
            const string sql = "INSERT INTO `action` (`type`, `account_id`, `amount`) VALUES (@type, @accountId, @amount)";
            using (MySqlCommand command = new MySqlCommand(sql, provider.Connection))
            {
                MySqlParameter typeParameter = new MySqlParameter("@type", type.ToString());
                command.Parameters.Add(typeParameter);
                MySqlParameter accountIdParameter = new MySqlParameter("@accountId", account.Number);
                command.Parameters.Add(accountIdParameter);
                MySqlParameter amountParameter = new MySqlParameter("@amount", amount);
                // Set explicitly so the amount is sent as a decimal value.
                amountParameter.DbType = System.Data.DbType.Decimal;
                command.Parameters.Add(amountParameter);

                command.ExecuteNonQuery();

                // Read on the same command right after the INSERT, giving the key MySQL generated
                // for this row.
                action.id_ = command.LastInsertedId;
            }

            return action;
        }

        ///<summary>
        /// Database Id of the action
        ///</summary>
        public long Id
        {
            get
            {
                return id_;
            }
        }

        /// <summary>
        /// An iterator: the query runs only when the result is enumerated. The reader stays open on
        /// the shared connection until enumeration finishes, so callers copy the result into a list
        /// before running another query on that connection.
        /// </summary>
        public static IEnumerable<IAction> Retrieve(MySQLDbProvider provider, IAccount account, ITransaction transaction)
        {
            const string sql = "SELECT * FROM `action` WHERE `account_id` = @accountId AND `transaction_id` = @transactionId";
            using (MySqlCommand command = new MySqlCommand(sql, provider.Connection))
            {
                MySqlParameter accountIdParameter = new MySqlParameter("@accountId", account.Number);
                command.Parameters.Add(accountIdParameter);
                MySqlParameter transactionIdParameter = new MySqlParameter("@transactionId", transaction.ID);
                command.Parameters.Add(transactionIdParameter);

                using (MySqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var typeString = reader.GetString("type");
                        ActionType type = (ActionType)Enum.Parse(typeof(ActionType), typeString);
                        var amount = reader.GetDecimal("amount");
                        // Every action gets the passed account object rather than one loaded from
                        // account_id, which the WHERE clause already fixes to that account's
                        // number.
                        var action = new MySQLDbAction(provider, type, account, amount);
                        // The id column is read as a 32-bit integer and widened into the long
                        // field.
                        action.id_ = reader.GetInt32("id");

                        yield return action;
                    }
                }
            }
        }
    }
}
