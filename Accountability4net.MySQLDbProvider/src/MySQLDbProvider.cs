/*
 * Configures and owns the single MySQL connection that every account, action and transaction
 * adapter uses. It routes the base provider's factory and query calls to those adapters' static
 * methods. Initialize reads the connection string, optionally installs the schema and a database
 * user, and then opens the connection, so it must run before any other call. The Connection
 * property creates the connection lazily, and Dispose releases it.
 */
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using monengine4net;
using monengine4net.Provider;
using Accountability4net.MySQLDbProvider.Properties;
using System.Collections.Specialized;

namespace Accountability4net.MySQLDbProvider
{
    ///<summary>
    /// MySql database provider for Accountability4net
    ///</summary>
    public class MySQLDbProvider : MonengineProviderBase
    {
        /// <summary>
        /// Keys looked up in the configuration collection passed to Initialize.
        /// </summary>
        private const string CONNECTION_STRING_KEY = "ConnectionString";
        private const string INSTALL_CONNECTION_STRING_KEY = "InstallConnectionString";
        private const string INSTALL_KEY = "Install";

        private string connectionString_;
        /// <summary>
        /// Shared by every command the adapters create; built lazily from connectionString_.
        /// </summary>
        private MySqlConnection connection_;

        ///<summary>
        /// Constructor
        ///</summary>
        public MySQLDbProvider()
        { }

        public override void Initialize(string name, NameValueCollection config)
        {
            base.Initialize(name, config);

            connectionString_ = config[CONNECTION_STRING_KEY];
            // Installation runs only when this value parses as true, case-insensitively. A missing
            // key gives null, which TryParse rejects, so nothing is installed.
            var install = config[INSTALL_KEY];

            bool installBool;
            if (bool.TryParse(install, out installBool))
            {
                if (installBool)
                {
                    // Install uses a separate connection string for its own work.
                    // connectionString_ supplies the user, password and database that the
                    // installer creates and grants.
                    var installConnectionString = config[INSTALL_CONNECTION_STRING_KEY];
                    Install(installConnectionString, connectionString_);
                }
            }

            // Opened after any install so the schema and application user already exist; a failure
            // here throws out of Initialize.
            Connection.Open();
        }

        /// <summary>
        /// Runs the embedded SQL script, then recreates the application's database user from
        /// connectionString. Every existing account with that user name, on any host, is dropped. A
        /// new one is created for host '%' with the configured password and given SELECT, INSERT,
        /// UPDATE and DELETE on the configured database. A failing statement throws and stops the
        /// remaining steps, and the finally block closes the install connection either way.
        /// </summary>
        private void Install(string installConnectionString, string connectionString)
        {
            using (MySqlConnection connection = new MySqlConnection(installConnectionString))
            {
                try
                {
                    connection.Open();

                    // The whole script is sent as one command text.
                    string sql = Resources.accountability4net_sql;
                    using (MySqlCommand command = new MySqlCommand(sql, connection))
                    {
                        command.ExecuteNonQuery();
                    }

                    string database, password, server, user;
                    ParseConnectionString(
                        connectionString, out server,
                        out database, out user, out password);

                    // Finds every host entry for the user, since a MySQL account is a user and
                    // host pair.
                    sql = "SELECT `user`, `host` FROM `mysql`.`user` WHERE `user` = @user";
                    using (MySqlCommand command = new MySqlCommand(sql, connection))
                    {
                        var userParameter = new MySqlParameter("@user", user);
                        command.Parameters.Add(userParameter);

                        sql = "DROP USER";
                        // Stays false when no row matches, so no DROP runs for a user that does
                        // not exist yet.
                        bool should_run_drop_users = false;

                        using (MySqlDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                string found_user = reader.GetString("USER");
                                string found_host = reader.GetString("HOST");

                                // Builds one statement covering every row. For rows (u, h1) and
                                // (u, h2) the text becomes "DROP USER 'u'@'h1', 'u'@'h2'", with
                                // the comma prefix added only from the second row on.
                                sql += string.Format("{0} '{1}'@'{2}'",
                                    should_run_drop_users ? "," : string.Empty,
                                    MySqlHelper.EscapeString(found_user),
                                    MySqlHelper.EscapeString(found_host));
                                should_run_drop_users = true;
                            }
                        }

                        // Runs only after the reader's using block has closed it, because the
                        // connection can serve one open reader at a time.
                        if (should_run_drop_users)
                        {
                            using (MySqlCommand comd = new MySqlCommand(sql, connection))
                            {
                                comd.ExecuteNonQuery();
                            }
                        }
                    }

                    // Both values are escaped, and a null user or password becomes an empty
                    // string.
                    sql = string.Format(
                        "CREATE USER '{0}'@'%' IDENTIFIED BY '{1}'",
                        MySqlHelper.EscapeString(user ?? string.Empty),
                        MySqlHelper.EscapeString(password ?? string.Empty));
                    using (MySqlCommand command = new MySqlCommand(sql, connection))
                    {
                        command.ExecuteNonQuery();
                    }

                    // Backticks in the database name are doubled because the name sits inside
                    // backtick quotes, while the user name goes through string escaping.
                    sql = string.Format(
                         "GRANT SELECT, INSERT, UPDATE, DELETE ON `{0}`.* TO '{1}'@'%'",
                         (database ?? string.Empty).Replace("`", "``"),
                         MySqlHelper.EscapeString(user ?? string.Empty));
                    using (MySqlCommand command = new MySqlCommand(sql, connection))
                    {
                        command.ExecuteNonQuery();
                    }
                }
                finally
                {
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Splits a connection string into its parts with the connector's builder.
        /// </summary>
        private void ParseConnectionString(string connectionString, out string server,
            out string database, out string user, out string password)
        {
            var builder = new MySqlConnectionStringBuilder(connectionString);
            server = builder.Server;
            database = builder.Database;
            user = builder.UserID;
            password = builder.Password;
        }

        /// <summary>
        /// Every caller shares this one instance; it is created on first access but opened only by
        /// Initialize.
        /// </summary>
        internal MySqlConnection Connection
        {
            get
            {
                if (connection_ == null)
                {
                    connection_ = new MySqlConnection(connectionString_);
                }

                return connection_;
            }
        } 

        ///<summary>
        /// Creates an IAccount for the specific provider implementation.
        ///</summary>
        public override IAccount CreateAccount(int number, AccountType type)
        {
            return MySQLDbAccount.Create(this, number, type);
        }

        ///<summary>
        /// Gets an IAccount for the specific provider implementation by the account number.
        ///</summary>
        public override IAccount GetAccount(int number)
        {
            return MySQLDbAccount.Retrieve(this, number);
        }

        ///<summary>
        /// Creates a list of IAccounts starting at the specified account number.
        ///</summary>
        public override IList<IAccount> GetAccounts(int from, int limit)
        {
            return MySQLDbAccount.Retrieve(this, from, limit);
        }

        ///<summary>
        /// Creates an IAction for the specific provider implementation.
        ///</summary>
        public override IAction CreateAction(ActionType type, IAccount account, decimal amount)
        {
            return MySQLDbAction.Create(this, type, account, amount);
        }

        ///<summary>
        /// Creates an ITransaction for the specific provider implementation.
        ///</summary>
        public override ITransaction CreateTransaction(DateTimeOffset timestamp)
        {
            return MySQLDbTransaction.Create(this, timestamp);
        }

        ///<summary>
        /// Gets a list of all the ITransactions for the specific provider implementation.
        ///</summary>
        public override IList<ITransaction> GetTransactions()
        {
            // Returns only committed transactions, each with its actions loaded.
            return MySQLDbTransaction.Retrieve(this);
        }

        ///<summary>
        /// Gets a list of all the ITransactions for an account for the specific provider implementation.
        ///</summary>
        public override IList<ITransaction> GetTransactions(IAccount account)
        {
            return MySQLDbTransaction.Retrieve(this, account);
        }

        ///<summary>
        /// Gets a list of all the ITransactions for an account with a timestamp following the 'after' value (not inclusive) for the specific provider implementation.
        ///</summary>
        public override IList<ITransaction> GetTransactions(IAccount account, DateTimeOffset? after)
        {
            return MySQLDbTransaction.Retrieve(this, account, after);
        }

        /// <summary>
        /// after is exclusive and before is inclusive, and each bound is skipped when null.
        /// </summary>
        public override IList<ITransaction> GetTransactions(IAccount account, DateTimeOffset? after, DateTimeOffset? before)
        {
            return MySQLDbTransaction.Retrieve(this, account, after, before);
        }

        ///<summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        ///</summary>
        public override void Dispose()
        {
            // Only a connection that is not already closed is closed and disposed. The finally
            // block disposes and clears it even if Close throws, so a later Connection access
            // creates a new, unopened one.
            if (connection_ != null && connection_.State != System.Data.ConnectionState.Closed)
            {
                try
                {
                    connection_.Close();
                }
                finally
                {
                    connection_.Dispose();
                    connection_ = null;
                }
            }
        }

        /// <summary>
        /// Reads a nullable text column, returning null for SQL NULL where GetString alone would
        /// throw; an unknown column name makes GetOrdinal throw.
        /// </summary>
        public string GetString(MySqlDataReader reader, string column)
        {
            var ordinal = reader.GetOrdinal(column);
            return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
        }
    }
}
