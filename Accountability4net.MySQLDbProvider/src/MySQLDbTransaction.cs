/*
 * Represents a ledger transaction stored in the `transaction` table, with its actions linked
 * through action.transaction_id. Create inserts an uncommitted row with a new Guid, and Add links
 * each action row to that Guid. Commit applies each action to its account as a credit or debit and
 * marks the row committed, all inside one database transaction. The Retrieve overloads load only
 * committed rows, attach their actions and mark the objects committed. Every query goes through
 * the provider's single connection, and timestamps are stored as UTC ticks.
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
    /// MySql database adapter for ITransaction
    ///</summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix")]
    public class MySQLDbTransaction : BaseTransaction
    {
        private MySQLDbProvider provider_;
        private DateTimeOffset timestamp_;
        private string description_;
        /// <summary>
        /// Becomes true only after a successful Commit or when loading committed rows; nothing
        /// resets it.
        /// </summary>
        private bool isCommited_;
        /// <summary>
        /// Key of the row, written to the database as the Guid's string form.
        /// </summary>
        private Guid id_;

        protected MySQLDbTransaction() { }
        
        ///<summary>
        /// Constructor
        ///</summary>
        public MySQLDbTransaction(MySQLDbProvider provider)
            : this()
        {
            provider_ = provider;
        }

        ///<summary>
        /// Wires up events after a transaction has been read or created
        ///</summary>
        public void WirePropertyChanged()
        {
            // In this class only the Description setter raises a change notification, so only
            // Description changes reach the UPDATE.
            this.PropertyChanged += MySQLDbTransaction_PropertyChanged;
        }

        // when ever a property chnages simply update the database, and let it sort it out
        // lazy but effective
        private void MySQLDbTransaction_PropertyChanged(object sender,
            System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The handler writes Description alone, keyed by the Guid's string form.
            const string sql = "UPDATE `transaction` SET `Description` = @description WHERE `Id` = @id";
            using (MySqlCommand command = new MySqlCommand(sql, provider_.Connection))
            {
                var idParameter = new MySqlParameter("@id", ID.ToString());
                command.Parameters.Add(idParameter);
                var descriptionParameter = new MySqlParameter("@description", Description);
                command.Parameters.Add(descriptionParameter);
                command.ExecuteNonQuery();
            }
        }

        ///<summary>
        /// Creates a transaction in the data store
        ///</summary>
        ///<param name="timestamp"></param>
        ///<returns></returns>
        public static MySQLDbTransaction Create(MySQLDbProvider provider, DateTimeOffset timestamp)
        {
            MySQLDbTransaction transaction = new MySQLDbTransaction(provider);
            transaction.Timestamp = timestamp;
            // A fresh Guid is assigned in memory before the INSERT, so the key does not come from
            // the database.
            transaction.ID = Guid.NewGuid();
            // Wired before the INSERT, but the Timestamp and ID setters raise no notification, so
            // nothing is written early.
            transaction.WirePropertyChanged();

            const string sql = "INSERT INTO `transaction` (`Id`, `Timestamp`, `Commited`) VALUES (@id, @timestamp, @commited)";
            using (MySqlCommand command = new MySqlCommand(sql, provider.Connection))
            {
                MySqlParameter idParameter = new MySqlParameter("@id", transaction.ID.ToString());
                command.Parameters.Add(idParameter);
                // Stored as UtcTicks, which keeps the instant but drops the offset. 10:00 at
                // +02:00 is written as the ticks of 08:00 UTC and later read back as 08:00 at
                // +00:00.
                MySqlParameter timestampParameter = new MySqlParameter("@timestamp", timestamp.UtcTicks);
                command.Parameters.Add(timestampParameter);
                // Every new row starts uncommitted; all the Retrieve queries skip rows until
                // Commit sets the flag.
                MySqlParameter commitedParameter = new MySqlParameter("@commited", false);
                command.Parameters.Add(commitedParameter);

                command.ExecuteNonQuery();
            }

            return transaction;
        }

        ///<summary>
        /// The date and time when the transaction took place.
        ///</summary>
        public override DateTimeOffset Timestamp
        {
            get
            {
                return timestamp_;
            }
            set
            {
                timestamp_ = value;
            }
        }

        ///<summary>
        /// Description of the transaction
        ///</summary>
        public override string Description
        {
            get
            {
                return description_;
            }
            set
            {
                description_ = value;
                // Raises the event that the wired handler turns into an UPDATE; loaders set
                // Description before wiring, so loading does not write it back.
                OnPropertyChanged("Description");
            }
        }

        ///<summary>
        /// Indicates if the transaction is committed to the data store
        ///</summary>
        public override bool IsCommitted
        {
            get { return isCommited_; }
        }

        ///<summary>
        /// Database Id of the transaction
        ///</summary>
        public override Guid ID
        {
            get
            {
                return id_;
            }
            set
            {
                id_ = value;
            }
        }

        ///<summary>
        /// Writes the transaction and related actions to the data store
        ///</summary>
        public override void Commit()
        {
            // The database transaction spans base.Commit, the account updates and the flag update.
            // Any exception rolls it back and is rethrown, and isCommited_ stays false.
            using (MySqlTransaction trans = provider_.Connection.BeginTransaction())
            {
                try
                {
                    base.Commit();

                    // loop through all actions, updating accounting accordingly
                    foreach (IAction action in this)
                    {
                        // Actions are applied in enumeration order; action types other than Credit
                        // and Debit are ignored.
                        if (action.Type == ActionType.Credit)
                        {
                            action.Account.Credit(action.Amount, this);
                        }
                        else if (action.Type == ActionType.Debit)
                        {
                            action.Account.Debit(action.Amount, this);
                        }
                    }

                    const string sql = "UPDATE `transaction` SET `Commited` = 1 WHERE `Id` = @id";
                    // Enlisted in trans, so the flag change is undone if anything after it fails
                    // before the commit.
                    using (MySqlCommand command = new MySqlCommand(sql, trans.Connection, trans))
                    {
                        var idParameter = new MySqlParameter("@id", ID.ToString());
                        command.Parameters.Add(idParameter);
                        command.ExecuteNonQuery();
                    }

                    trans.Commit();

                    // Set only after the database commit has succeeded.
                    isCommited_ = true;
                }
                catch (Exception)
                {
                    trans.Rollback();
                    throw;
                }
            }
        }

        ///<summary>
        /// Gets a list of all committed transactions in the data store
        ///</summary>
        public static IList<ITransaction> Retrieve(MySQLDbProvider provider)
        {
            // Loads every committed transaction, then attaches actions with one query per
            // transaction per account. With 10 transactions and 5 accounts, that is 50 action
            // queries after the account list is loaded.
            List<ITransaction> transactions = new List<ITransaction>();

            const string sql = "SELECT * FROM `transaction` WHERE `Commited` = 1";
            using (MySqlCommand command = new MySqlCommand(sql, provider.Connection))
            {
                using (MySqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        MySQLDbTransaction transaction = new MySQLDbTransaction(provider);
                        transaction.ID = new Guid(reader.GetString("Id"));
                        // Reads the stored ticks as UTC with a zero offset, reversing the UtcTicks
                        // written by Create.
                        transaction.Timestamp = new DateTimeOffset(reader.GetInt64("Timestamp"), TimeSpan.Zero);
                        transaction.Description = provider.GetString(reader, "Description");
                        transaction.WirePropertyChanged();
                        transactions.Add(transaction);
                    }

                    // Closed before any action query runs, since the connection carries only one
                    // open reader at a time.
                    reader.Close();
                }
            }

            IList<IAccount> accounts = provider.GetAccounts();
            foreach (MySQLDbTransaction transaction in transactions)
            {
                // Each lazy action query is enumerated by AddRange while no other reader is open.
                foreach (IAccount account in accounts)
                    transaction.AddRange(MySQLDbAction.Retrieve(provider, account, transaction));
                // Loaded rows are marked committed in memory without calling Commit again, since
                // the query selected only Commited = 1.
                transaction.isCommited_ = true;
            }

            return transactions;
        }

        ///<summary>
        /// Adds a transaction to the actions.
        ///</summary>
        ///<remarks>
        /// When adding an action it will contain a reference to its transaction,
        /// but the transaction will not contain a reference to the action.
        /// This method adds the action to the transaction.
        ///</remarks>
        ///<param name="action"></param>
        public override void Add(IAction action)
        {
            // Only this provider's actions carry the row id the UPDATE below needs; any other
            // IAction is rejected before anything changes.
            if (!(action is MySQLDbAction))
                throw new ArgumentException("Parameter must be of type MySQLAdoDbAction", "action");

            // The in-memory list is updated before the database, so if the UPDATE fails the action
            // stays in memory while its row keeps its old transaction_id.
            base.Add(action);

            // update action to belong to this transaction
            const string sql = "UPDATE `action` SET `transaction_id` = @transaction_id WHERE `id` = @action_id";
            using (MySqlCommand command = new MySqlCommand(sql, provider_.Connection))
            {
                // Uses the Guid's string form to match the key written by Create.
                var transactionIdParameter = new MySqlParameter("@transaction_id", ID.ToString());
                command.Parameters.Add(transactionIdParameter);
                MySqlParameter actionIdParameter = new MySqlParameter("@action_id", ((MySQLDbAction)action).Id);
                command.Parameters.Add(actionIdParameter);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The join finds committed transactions with at least one action for this account;
        /// DISTINCT collapses a transaction with several such actions into one row.
        /// </summary>
        public static IList<ITransaction> Retrieve(MySQLDbProvider provider, IAccount account)
        {
            const string sql = @"
SELECT DISTINCT t.* FROM `transaction` t, `account`, `action` 
            WHERE `Commited` = 1 AND `action`.`transaction_id` = t.Id AND `action`.`account_id` = `account`.`Number` 
                  AND `account`.`Number` = @account";

            using (var command = new MySqlCommand(sql, provider.Connection))
            {
                var accountParameter = new MySqlParameter("@account", account.Number);
                command.Parameters.Add(accountParameter);

                var result = new List<ITransaction>();

                // ToList reads every transaction row and closes that reader before the action
                // queries run on the same connection.
                CreateFromCommand(provider, command)
                  .ToList()
                  .ForEach( t => 
                  {
                     MySQLDbAction.Retrieve(provider, account, t)
                       .ToList()
                       .ForEach(a => 
                       { 
                         // Add also reruns the transaction_id UPDATE for each loaded action,
                         // writing the value the row already holds.
                         t.Add(a);
                       });
                     // Only this account's actions are attached, so a returned transaction can
                     // hold fewer actions than were committed with it.
                     t.isCommited_ = true;

                     result.Add(t);
                  });

                return result;
             }
        }

        public static IList<ITransaction> Retrieve(MySQLDbProvider provider, IAccount account, DateTimeOffset? after)
        {
            const string sql = @"
SELECT DISTINCT t.* FROM `transaction` t, `account`, `action` 
            WHERE `Commited` = 1 AND `action`.`transaction_id` = t.Id AND `action`.`account_id` = `account`.`Number` 
                  AND `account`.`Number` = @account";

            using (var command = new MySqlCommand(sql, provider.Connection))
            {
                var accountParameter = new MySqlParameter("@account", account.Number);
                command.Parameters.Add(accountParameter);

                // The added conditions extend the WHERE clause, so they must be appended before
                // the command executes.
                AddAfterCondition(command, after);

                var result = new List<ITransaction>();

                CreateFromCommand(provider, command)
                  .ToList()
                  .ForEach( t => 
                  {
                     MySQLDbAction.Retrieve(provider, account, t)
                       .ToList()
                       .ForEach(a => 
                       { 
                         t.Add(a);
                       });
                     t.isCommited_ = true;

                     result.Add(t);
                  });

                return result;
             }
        }

        public static IList<ITransaction> Retrieve(MySQLDbProvider provider, IAccount account, DateTimeOffset? after, DateTimeOffset? before)
        {
            const string sql = @"
SELECT DISTINCT t.* FROM `transaction` t, `account`, `action` 
            WHERE `Commited` = 1 AND `action`.`transaction_id` = t.Id AND `action`.`account_id` = `account`.`Number` 
                  AND `account`.`Number` = @account";

            using (var command = new MySqlCommand(sql, provider.Connection))
            {
                var accountParameter = new MySqlParameter("@account", account.Number);
                command.Parameters.Add(accountParameter);

                AddAfterCondition(command, after);
                // With both bounds the window is after < Timestamp <= before. For after = 100 and
                // before = 200 ticks, a row at 100 is excluded and a row at 200 is included.
                AddBeforeCondition(command, before);

                var result = new List<ITransaction>();

                CreateFromCommand(provider, command)
                  .ToList()
                  .ForEach( t => 
                  {
                     MySQLDbAction.Retrieve(provider, account, t)
                       .ToList()
                       .ForEach(a => 
                       { 
                         t.Add(a);
                       });
                     t.isCommited_ = true;

                     result.Add(t);
                  });

                return result;
             }
        }

        /// <summary>
        /// Appends an inclusive upper bound in UTC ticks when before has a value; null leaves the
        /// query unchanged.
        /// </summary>
        private static void AddBeforeCondition(MySqlCommand command, DateTimeOffset? before)
        {
            if (before.HasValue)
            {
                command.CommandText += " AND t.`Timestamp` <= @before";
                MySqlParameter beforeParameter = new MySqlParameter { ParameterName = "@before", MySqlDbType = MySqlDbType.Int64 };
                beforeParameter.Value = before.Value.UtcTicks;
                command.Parameters.Add(beforeParameter);
            }
        }

        /// <summary>
        /// Appends an exclusive lower bound in UTC ticks; the base text must end inside a WHERE
        /// clause for the " AND" to be valid.
        /// </summary>
        private static void AddAfterCondition(MySqlCommand command, DateTimeOffset? after)
        {
            if (after.HasValue)
            {
                command.CommandText += " AND t.`Timestamp` > @after";
                MySqlParameter afterParameter = new MySqlParameter { ParameterName = "@after", MySqlDbType = MySqlDbType.Int64 };
                afterParameter.Value = after.Value.UtcTicks;
                command.Parameters.Add(afterParameter);
            }
        }

        /// <summary>
        /// Lazy: the reader opens on first enumeration and stays open until all rows are read, so
        /// callers materialize the result before issuing other queries.
        /// </summary>
        private static IEnumerable<MySQLDbTransaction> CreateFromCommand(MySQLDbProvider provider, MySqlCommand command)
        {
            using (MySqlDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    MySQLDbTransaction transaction = new MySQLDbTransaction(provider);
                    transaction.ID = new Guid(reader.GetString("Id"));
                    transaction.Timestamp = new DateTimeOffset(reader.GetInt64("Timestamp"), TimeSpan.Zero);
                    // A NULL Description arrives as DBNull and the as-cast turns it into null; it
                    // is set before WirePropertyChanged, so no UPDATE fires.
                    transaction.Description = reader.GetValue(reader.GetOrdinal("Description")) as string;
                    transaction.WirePropertyChanged();

                    yield return transaction;
                }
            }
        }
    }
}
