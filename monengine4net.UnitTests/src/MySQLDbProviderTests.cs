using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using Accountability4net.MySQLDbProvider;
using MySql.Data.MySqlClient;
using NUnit.Framework;

namespace monengine4net.UnitTests
{
	/// <summary>
	/// Runs against the MariaDB on 127.0.0.1 that check.sh starts
	/// </summary>
	[TestFixture]
	public class MySQLDbProviderTests
	{
		/// <summary>
		/// Only the setup and the install use this connection string.
		/// </summary>
		private const string Root = "server=127.0.0.1;user=root";
		private MySQLDbProvider provider_;

		private MySQLDbProvider Open( bool install )
		{
			NameValueCollection settings = new NameValueCollection();
			// The provider's own connection, separate from the root one.
			settings["ConnectionString"] = "server=127.0.0.1;database=accountability;User Id=monengine;password=monengine=4net";
			// Install is asked for only together with the root connection string.
			if( install ) {
				settings["Install"] = "true";
				settings["InstallConnectionString"] = Root;
			}
			MySQLDbProvider provider = new MySQLDbProvider();
			provider.Initialize( "MySQLDbProvider", settings );
			return provider;
		}

		[SetUp]
		public void SetUp()
		{
			using( MySqlConnection connection = new MySqlConnection( Root ) ) {
				connection.Open();
				// Drops and recreates the database so every test starts empty.
				new MySqlCommand( "DROP DATABASE IF EXISTS accountability; CREATE DATABASE accountability", connection ).ExecuteNonQuery();
			}
			provider_ = Open( true );
		}

		[TearDown]
		public void TearDown()
		{
			// Providers opened inside a test are disposed by their using blocks.
			provider_.Dispose();
		}

		[Test]
		public void MySQLDbProvider_Commit_And_Read_Back()
		{
			IAccount bank = provider_.CreateAccount( 1, AccountType.Bank );
			IAccount sales = provider_.CreateAccount( 2, AccountType.Revenue );
			bank.Name = "Bank";
			DateTimeOffset now = DateTimeOffset.Now;
			ITransaction trans = provider_.CreateTransaction( now );
			trans.Description = "Sale";
			trans.Add( provider_.CreateAction( ActionType.Debit, bank, 20m ) );
			// Two debits of 20 and 0.95 balance the single credit of 20.95.
			trans.Add( provider_.CreateAction( ActionType.Debit, bank, 0.95m ) );
			trans.Add( provider_.CreateAction( ActionType.Credit, sales, 20.95m ) );
			trans.Commit();
			// Assert.Throws matches the exact type, so Add after commit has to throw plain
			// Exception here.
			Assert.Throws<Exception>( () => trans.Add( provider_.CreateAction( ActionType.Debit, bank, 1m ) ) );

			// A second provider reads from the database, so the assertions check what was stored,
			// not objects in memory.
			using( MySQLDbProvider second = Open( true ) ) {
				IAccount read = second.GetAccount( 1 );
				Assert.AreEqual( 20.95m, read.Balance );
				Assert.AreEqual( "Bank", read.Name );
				Assert.AreEqual( 20.95m, second.GetAccount( 2 ).Balance );
				// Of accounts 1 and 2, only account 2 is numbered 2 or above.
				Assert.AreEqual( 1, second.GetAccounts( 2, 5 ).Count );
				Assert.AreEqual( 1, second.GetTransactions().Count );
				ITransaction all = second.GetTransactions()[0];
				Assert.IsTrue( all.IsCommitted );
				Assert.AreEqual( now.UtcTicks, all.Timestamp.UtcTicks );
				Assert.AreEqual( "Sale", all.Description );
				Assert.AreEqual( 3, all.Count );
				// The test expects the transaction for this account to carry only that account's
				// two actions, of the three it holds, with the 20 first.
				IList<ITransaction> found = second.GetTransactions( read, now.AddMilliseconds( -1 ), now );
				Assert.AreEqual( 1, found.Count );
				Assert.AreEqual( 2, found[0].Count );
				Assert.AreEqual( 20m, found[0][0].Amount );
				Assert.IsTrue( found[0].IsCommitted );
				Assert.AreEqual( now.UtcTicks, found[0].Timestamp.UtcTicks );
				// A window that starts at now finds nothing, while the one above that ends at now
				// finds the transaction.
				Assert.AreEqual( 0, second.GetTransactions( read, now, null ).Count );
			}
		}

		[Test]
		public void MySQLDbProvider_Unbalanced_Commit_Changes_Nothing()
		{
			IAccount bank = provider_.CreateAccount( 1, AccountType.Bank );
			IAccount sales = provider_.CreateAccount( 2, AccountType.Revenue );
			// This direct debit of 10 has to stay after the failed commit below.
			bank.Debit( 10m, null );
			ITransaction trans = provider_.CreateTransaction( DateTimeOffset.Now );
			trans.Add( provider_.CreateAction( ActionType.Debit, bank, 20.95m ) );
			// 20.95 against 20.94 is off by 0.01.
			trans.Add( provider_.CreateAction( ActionType.Credit, sales, 20.94m ) );
			Assert.Throws<UnbalancedTransactionException>( trans.Commit );

			// Opened without install. The balances and the empty transaction list show the refused
			// commit changed nothing.
			using( MySQLDbProvider second = Open( false ) ) {
				Assert.AreEqual( 10m, second.GetAccount( 1 ).Balance );
				Assert.AreEqual( 0m, second.GetAccount( 2 ).Balance );
				Assert.AreEqual( 0, second.GetTransactions().Count );
			}
		}
	}
}
