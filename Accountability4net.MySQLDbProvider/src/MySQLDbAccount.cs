/*
 * Maps accounts onto rows of the `account` table through the provider's shared connection. Create
 * inserts a row and Retrieve builds accounts from rows. Both set the object's fields first and
 * only then call WirePropertyChanged. After that, every property change rewrites the whole row
 * with an UPDATE keyed by Number. Because the write happens inside the event handler, a failed
 * UPDATE surfaces as an exception in whatever code raised the change event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MySql.Data.MySqlClient;
using monengine4net;
using monengine4net.Provider;

namespace Accountability4net.MySQLDbProvider
{
    ///<summary>
    /// MySQL database adapter for Account
    ///</summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix")]
    public class MySQLDbAccount : BaseAccount
    {
        /// <summary>
        /// Supplies the shared connection for the change handler's UPDATE; only the public
        /// constructor sets it.
        /// </summary>
        private MySQLDbProvider provider_;

        /// <summary>
        /// Leaves provider_ unset; only the public constructor supplies it.
        /// </summary>
        protected MySQLDbAccount() { }

        ///<summary>
        /// Constructor
        ///</summary>
        ///<param name="provider"></param>
        public MySQLDbAccount(MySQLDbProvider provider)
            : this()
        {
            provider_ = provider;
        }

        ///<summary>
        /// Wires up events after an account has been read or created
        ///</summary>
        public void WirePropertyChanged()
        {
            // Called after loading or inserting, so assigning the initial field values does not
            // itself trigger writes. Calling it twice would subscribe the handler twice and run
            // each UPDATE twice.
            this.PropertyChanged += MySQLDbAccount_PropertyChanged;
        }

        /// <remarks>
        /// When ever a property chnages simply update the database, and let it sort it out.
        /// Lazy but effective.
        /// </remarks>
        private void MySQLDbAccount_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // when ever a property chnages simply update the database, and let it sort it out
            // lazy but effective
            const string sql = "UPDATE `account` SET `Balance` = @balance, `Name` = @name, `Description` = @description WHERE `Number` = @number";
            // The handler ignores which property changed and writes Balance, Name and Description
            // together, so one change costs one full-row UPDATE. Number is the key and is never
            // written here.
            using (MySqlCommand command = new MySqlCommand(sql, provider_.Connection))
            {
                var numberParameter = new MySqlParameter("@number", Number);
                command.Parameters.Add(numberParameter);
                MySqlParameter balanceParameter = new MySqlParameter("@balance", Balance);
                command.Parameters.Add(balanceParameter);
                MySqlParameter nameParameter = new MySqlParameter("@name", Name);
                command.Parameters.Add(nameParameter);
                MySqlParameter descriptionParameter = new MySqlParameter("@description", Description);
                command.Parameters.Add(descriptionParameter);

                // Affects no row if Number has no matching row in the table; the affected-row
                // count is not checked.
                command.ExecuteNonQuery();
            }
        }

        ///<summary>
        /// Creates a new account in the data store
        ///</summary>
        ///<param name="number"></param>
        ///<param name="type"></param>
        ///<returns></returns>
        public static MySQLDbAccount Create(MySQLDbProvider provider, int number, AccountType type)
        {
            // The object's fields are set before the INSERT so the returned account matches the
            // row; Number is the key used by later updates.
            MySQLDbAccount account = new MySQLDbAccount(provider);
            account.Number = number;
            account.Type = type;

            // Only Number and Type are inserted; the other columns keep whatever the table defines
            // until a property change writes them.
            const string sql = "INSERT INTO `account` (`Number`, `Type`) VALUES (@number, @type)";
            using (MySqlCommand command = new MySqlCommand(sql, provider.Connection))
            {
                MySqlParameter numberParameter = new MySqlParameter("@number", number);
                command.Parameters.Add(numberParameter);
                // Type is stored as the enum member name, which Retrieve turns back into an
                // AccountType with Enum.Parse.
                MySqlParameter typeParameter = new MySqlParameter("@type", type.ToString());
                command.Parameters.Add(typeParameter);

                command.ExecuteNonQuery();
            }

            // Wired only after the INSERT succeeds, so if the INSERT throws no handler is attached
            // and the exception reaches the caller.
            account.WirePropertyChanged();

            return account;
        }

        ///<summary>
        /// Retreieves an account that already exists
        ///</summary>
        ///<param name="number"></param>
        ///<returns></returns>
        public static IAccount Retrieve(MySQLDbProvider provider, int number)
        {
            MySQLDbAccount account = new MySQLDbAccount(provider);

            const string sql = "SELECT * FROM `account` WHERE `Number` = @number";
            using (MySqlCommand command = new MySqlCommand(sql, provider.Connection))
            {
                MySqlParameter numberParameter = new MySqlParameter("@number", number);
                command.Parameters.Add(numberParameter);

                using (MySqlDataReader reader = command.ExecuteReader())
                {
                    // A missing account yields null rather than an exception; the using blocks
                    // still dispose the reader and command on that early return.
                    if (reader.Read())
                    {
                        account.Number = reader.GetInt32("Number");
                        // Parses the stored name; a value that is not an AccountType member makes
                        // Enum.Parse throw.
                        account.Type = (AccountType)Enum.Parse(typeof(AccountType), reader.GetString("Type"));
                        account.Balance = reader.GetDecimal("Balance");
                        // Name and Description may be NULL and come back as null through the
                        // provider's helper, while Balance is read directly with GetDecimal.
                        account.Name = provider.GetString(reader, "Name");
                        account.Description = provider.GetString(reader, "Description");
                        // Wired after all fields are set, so loading them does not write the row
                        // back.
                        account.WirePropertyChanged();
                    }
                    else
                    {
                        return null;
                    }

                    reader.Close();
                }
            }

            return account;
        }

        /// <summary>
        /// Returns up to limit accounts whose Number is at least from. For example, from 100 and
        /// limit 3 gives at most three rows with Number 100 or more. Without ORDER BY, which rows
        /// are chosen and their order are left to the server, and no match gives an empty list.
        /// </summary>
        public static IList<IAccount> Retrieve(MySQLDbProvider provider, int from, int limit)
        {
            List<IAccount> accounts = new List<IAccount>();

            const string sql = "SELECT * FROM `account` WHERE `Number` >= @from LIMIT @limit";
            using (MySqlCommand command = new MySqlCommand(sql, provider.Connection))
            {
                var fromParameter = new MySqlParameter("@from", from);
                command.Parameters.Add(fromParameter);
                MySqlParameter limitParameter = new MySqlParameter("@limit", limit);
                command.Parameters.Add(limitParameter);

                using (MySqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        MySQLDbAccount account = new MySQLDbAccount(provider);
                        account.Number = reader.GetInt32("Number");
                        account.Type = (AccountType)Enum.Parse(typeof(AccountType), reader.GetString("Type"));
                        account.Balance = reader.GetDecimal("Balance");
                        account.Name = provider.GetString(reader, "Name");
                        account.Description = provider.GetString(reader, "Description");
                        // Each account gets its own handler, so a later change updates only that
                        // account's row.
                        account.WirePropertyChanged();
                        accounts.Add(account);
                    }

                    reader.Close();
                }
            }

            return accounts;
        }

    }
}
