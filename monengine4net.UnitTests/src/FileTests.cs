/*
 * Exercises the file-backed provider end to end: each test starts from a fresh copy of a reference
 * XML data file and ends by checking that the file the provider wrote still validates against its
 * schema. SetUp clears the cached provider and overwrites monengine4net.xml beside the provider
 * assembly with clean.monengine4net.xml from the test assembly directory, so counts asserted below
 * (four accounts, two transactions) describe that reference file. Tests reach the provider through
 * the lazily created Provider property, create accounts and transactions, commit them and read
 * back balances, names and filtered transaction lists. TearDown reruns the schema validation, so a
 * test that leaves a malformed file fails even if its own asserts passed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Schema;
using monengine4net.FileMonengineProvider;
using NUnit.Framework;

namespace monengine4net.UnitTests
{
	[TestFixture]
	public class FileTests
	{
		/// <summary>
		/// Cached provider used by all calls within one test; SetUp clears it so the next access
		/// asks MonengineManager again.
		/// </summary>
		private MonengineProviderBase provider_;
		private MonengineProviderBase Provider {
			get {
				if( provider_ == null ) {
					// The first access after SetUp happens after the data file has been reset, so
					// the provider obtained here sees the reference data.
					provider_ = MonengineManager.GetProvider( "FileMonengineProvider" );
				}
				return provider_;
			}
			set {
				provider_ = value;
			}
		}

		[SetUp]
		public void SetUp()
		{
			// Cleared so the getter fetches a provider again instead of reusing the one from an
			// earlier test.
			Provider = null;
			// CodeBase is a URI, so it goes through Uri.LocalPath to get a file-system path that
			// Path.GetDirectoryName can split.
			string path = new Uri( Assembly.GetExecutingAssembly().CodeBase ).LocalPath;
			string assemblyPath = Path.GetDirectoryName( path );
			string clean = Path.Combine( assemblyPath, "clean.monengine4net.xml" );

			// The data file lives next to the provider assembly, which may not be the test
			// assembly's directory, so its location is computed separately.
			string path2 = new Uri( typeof( FileMonengineProvider.FileMonengineProvider ).Assembly.CodeBase ).LocalPath;
			string assemblyPath2 = Path.GetDirectoryName( path2 );
			string dataFile = Path.Combine( assemblyPath2, "monengine4net.xml" );
			// Overwrite is allowed, so the previous test's changes are replaced by the reference
			// data; without this, counts in later tests would depend on test order.
			File.Copy( clean, dataFile, true );
		}

		[TearDown]
		public void TearDown()
		{
			// Runs after every test, so each test also checks that the file left behind conforms
			// to the schema.
			Validate_XMLFile_Format();
		}

		[Test]
		public void Validate_XMLFile_Format()
		{
			XmlDocument doc = new XmlDocument();
			string path = Path.GetDirectoryName( new Uri( typeof( FileMonengineProvider.FileMonengineProvider ).Assembly.CodeBase ).LocalPath );
			doc.Load( Path.Combine( path, "monengine4net.xml" ) );
			// The schema is read from the same directory as the data file, with its target
			// namespace taken from the schema itself.
			doc.Schemas.Add( null, Path.Combine( path, "monengine4net.xsd" ) );
			// Because a handler is passed, schema problems are reported through the callback
			// instead of being thrown, and each one becomes an assertion failure.
			doc.Validate( HandleValidationEvent );
		}

		void HandleValidationEvent( object src, ValidationEventArgs e )
		{
			// Fails on the first event of either severity, so schema warnings fail the test as
			// well as errors.
			Assert.Fail( e.Message );
		}

		[Test]
		public void FileProvider_CreateAccount_AlreadyExists()
		{
			try
			{
				Provider.CreateAccount( 1, AccountType.Expense );
				Provider.CreateAccount( 1, AccountType.Expense );
				// Assert.Fail throws an assertion exception, not an ArgumentException, so it is
				// not swallowed by the catch below; reaching it means the duplicate number 1 was
				// accepted.
				Assert.Fail( "Expected Exception" );
			}
			catch( ArgumentException )
			{
			}
		}

		[Test]
		public void FileProvider_CreateAccount_Success()
		{
			// int.MaxValue checks that the largest possible account number round-trips unchanged.
			IAccount account = Provider.CreateAccount( int.MaxValue, AccountType.Equity );
			account.Name = "Test Account";
			account.Description = "Test Account Description";

			Assert.AreEqual( int.MaxValue, account.Number );
			Assert.AreEqual( AccountType.Equity, account.Type );
			Assert.AreEqual( "Test Account", account.Name );
			Assert.AreEqual( "Test Account Description", account.Description );
		}

		[Test]
		public void FileProvider_GetAccount()
		{
			IAccount newAccount = Provider.CreateAccount( int.MaxValue, AccountType.Equity );
			Assert.AreEqual( int.MaxValue, newAccount.Number );
			Assert.AreEqual( AccountType.Equity, newAccount.Type );
			newAccount.Name = "Test Account";
			newAccount.Description = "Test Account Description";

			// Name and description were set after creation, so the account read back by number is
			// expected to carry those later changes.
			IAccount account = Provider.GetAccount( newAccount.Number );
			Assert.AreEqual( newAccount.Number, account.Number );
			Assert.AreEqual( newAccount.Name, account.Name );
			Assert.AreEqual( newAccount.Description, account.Description );
			Assert.AreEqual( newAccount.Balance, account.Balance );
		}

		[Test]
		public void FileProvider_GetAccounts()
		{
			IList<IAccount> accounts = Provider.GetAccounts();
			// Four is the number of accounts the test expects in the freshly copied reference
			// file.
			Assert.AreEqual( 4, accounts.Count );
		}

		[Test]
		public void FileProvider_GetAccounts_Limit()
		{
			// Against the four reference accounts, the (1, 2) request is expected to return
			// exactly two.
			IList<IAccount> accounts = Provider.GetAccounts( 1, 2 );
			Assert.AreEqual( 2, accounts.Count );
		}

		[Test]
		public void FileProvider_CreateAction()
		{
			IAccount account = Provider.CreateAccount( 5, AccountType.Expense );
			// Only checks that creating an action for a new account does not throw; the action is
			// never committed.
			IAction action = Provider.CreateAction( ActionType.Credit, account, 10 );
		}

		[Test]
		public void FileProvider_CreateTransaction()
		{
			IAccount debitorAccount = Provider.CreateAccount( 11, AccountType.Expense );
			IAccount debitorAccount2 = Provider.CreateAccount( 12, AccountType.Revenue );
			IAccount creditorAccount2 = Provider.CreateAccount( 13, AccountType.Equity );
			IAccount creditorAccount3 = Provider.CreateAccount( 14, AccountType.Liability );
			
			// Debiting the new Expense account by 100.25 from zero is expected to give 100.25, and
			// crediting the Revenue account by 50.75 a positive 50.75.
			debitorAccount.Debit( 100.25M, null );
			Assert.AreEqual( 100.25, debitorAccount.Balance );
			debitorAccount2.Credit( 50.75M, null );
			Assert.AreEqual( 50.75, debitorAccount2.Balance );

			ITransaction transaction = Provider.CreateTransaction( DateTimeOffset.Now );
			transaction.Add( Provider.CreateAction( ActionType.Credit, creditorAccount2, 20.95M ) );
			transaction.Add( Provider.CreateAction( ActionType.Debit, debitorAccount, 20.95M ) );
			
			// Adding actions alone must not touch balances; only Commit applies them.
			Assert.AreEqual( 0, creditorAccount2.Balance );
			Assert.AreEqual( 100.25, debitorAccount.Balance );

			transaction.Commit();

			Assert.AreEqual( 20.95, creditorAccount2.Balance );
			// After Commit the Equity account credited 20.95 expects 0 + 20.95 = 20.95 and the
			// Expense account debited 20.95 expects 100.25 + 20.95 = 121.2.
			Assert.AreEqual( 121.2, debitorAccount.Balance );
		}

		[Test]
		public void FileProvider_New_Provider_Reads_Back_The_File()
		{
			IAccount bank = Provider.CreateAccount( 11, AccountType.Bank );
			IAccount sales = Provider.CreateAccount( 12, AccountType.Revenue );
			sales.Name = "Sales";
			ITransaction transaction = Provider.CreateTransaction( DateTimeOffset.Now );
			transaction.Add( Provider.CreateAction( ActionType.Debit, bank, 20.95M ) );
			transaction.Add( Provider.CreateAction( ActionType.Credit, sales, 20.95M ) );
			transaction.Commit();
			// Set after Commit, yet the second provider below must still read "Paid", so changes
			// to a committed transaction have to reach the file.
			transaction.Description = "Paid";

			MonengineProviderBase first = MonengineManager.Provider;
			// A second provider fetched by name must see what the first wrote, and fetching it
			// must not replace MonengineManager.Provider.
			MonengineProviderBase second = MonengineManager.GetProvider( "FileMonengineProvider" );
			Assert.AreSame( first, MonengineManager.Provider );
			Assert.AreEqual( 20.95M, second.GetAccount( 11 ).Balance );
			Assert.AreEqual( "Sales", second.GetAccount( 12 ).Name );
			// Three is the two transactions the test expects from the reference file plus the one
			// committed here.
			Assert.AreEqual( 3, second.GetTransactions().Count );
			IList<ITransaction> transactions = second.GetTransactions( second.GetAccount( 12 ) );
			Assert.AreEqual( 1, transactions.Count );
			Assert.AreEqual( transaction.ID, transactions[0].ID );
			// Comparing UtcTicks matches the same instant even if the stored value comes back with
			// a different offset.
			Assert.AreEqual( transaction.Timestamp.UtcTicks, transactions[0].Timestamp.UtcTicks );
			Assert.AreEqual( 2, transactions[0].Count );
			Assert.AreEqual( "Paid", transactions[0].Description );
		}

		[Test]
		public void FileProvider_GetTransactions_All()
		{
			IAccount debitorAccount = Provider.CreateAccount( 11, AccountType.Expense );
			IAccount debitorAccount2 = Provider.CreateAccount( 12, AccountType.Revenue );
			ITransaction transaction = Provider.CreateTransaction( DateTimeOffset.Now );
			transaction.Add( Provider.CreateAction( ActionType.Debit, debitorAccount, 20.95M ) );
			transaction.Add( Provider.CreateAction( ActionType.Credit, debitorAccount2, 20.95M ) );
			ITransaction transaction2 = Provider.CreateTransaction( DateTimeOffset.Now );
			transaction2.Add( Provider.CreateAction( ActionType.Credit, debitorAccount, 20.95M ) );
			transaction2.Add( Provider.CreateAction( ActionType.Debit, debitorAccount2, 20.95M ) );

			// Neither transaction is committed yet, so only the two from the reference file are
			// expected; each Commit below must add exactly one.
			IList<ITransaction> transactions = Provider.GetTransactions();
			Assert.AreEqual( 2, transactions.Count );

			transaction.Commit();
			transactions = Provider.GetTransactions();
			Assert.AreEqual( 3, transactions.Count );
			transaction2.Commit();
			transactions = Provider.GetTransactions();
			Assert.AreEqual( 4, transactions.Count );
		}

		[Test]
		public void FileProvider_GetTransactions_For_Account()
		{
			IAccount debitorAccount = Provider.CreateAccount( 11, AccountType.Expense );
			IAccount debitorAccount2 = Provider.CreateAccount( 12, AccountType.Revenue );
			IAccount creditorAccount3 = Provider.CreateAccount( 13, AccountType.Revenue );
			ITransaction transaction = Provider.CreateTransaction( DateTimeOffset.Now );
			transaction.Add( Provider.CreateAction( ActionType.Debit, debitorAccount, 20.95M ) );
			transaction.Add( Provider.CreateAction( ActionType.Credit, debitorAccount2, 20.95M ) );
			transaction.Commit();
			ITransaction transaction2 = Provider.CreateTransaction( DateTimeOffset.Now );
			transaction2.Add( Provider.CreateAction( ActionType.Debit, debitorAccount, 20.95M ) );
			transaction2.Add( Provider.CreateAction( ActionType.Credit, creditorAccount3, 20.95M ) );
			transaction2.Commit();

			// Account 13 appears only in transaction2, so one result is expected, and within it
			// exactly one action must target account 13.
			List<ITransaction> transactions = new List<ITransaction>( Provider.GetTransactions( creditorAccount3 ) );
			Assert.AreEqual( 1, transactions.Count );
			Assert.IsTrue( transactions.Exists( delegate( ITransaction trans ) {
				List<IAction> list = new List<IAction>( trans );
				List<IAction> expected = list.FindAll( delegate( IAction action ) {
					return action.Account.Number == creditorAccount3.Number;
				} );
				return expected.Count == 1;
			} ) );

		}

		[Test]
		public void FileProvider_GetTransactions_For_Account_After()
		{
			IAccount debitorAccount = Provider.CreateAccount( 11, AccountType.Expense );
			IAccount debitorAccount2 = Provider.CreateAccount( 12, AccountType.Revenue );
			IAccount creditorAccount3 = Provider.CreateAccount( 13, AccountType.Revenue );
			ITransaction transaction = Provider.CreateTransaction( DateTimeOffset.Now );
			transaction.Add( Provider.CreateAction( ActionType.Debit, debitorAccount, 20.95M ) );
			transaction.Add( Provider.CreateAction( ActionType.Credit, debitorAccount2, 20.95M ) );
			transaction.Commit();
			// Spacing from transaction's time T: transaction2 at T+1 ms, afterTime at T+2,
			// transaction3 at T+3, so only transaction3 involves account 13 and lies after
			// afterTime.
			ITransaction transaction2 = Provider.CreateTransaction( transaction.Timestamp.AddMilliseconds( 1 ) );
			DateTimeOffset afterTime = transaction2.Timestamp.AddMilliseconds( 1 );
			transaction2.Add( Provider.CreateAction( ActionType.Debit, debitorAccount, 20.95M ) );
			transaction2.Add( Provider.CreateAction( ActionType.Credit, creditorAccount3, 20.95M ) );
			transaction2.Commit();
			ITransaction transaction3 = Provider.CreateTransaction( afterTime.AddMilliseconds( 1 ) );
			transaction3.Add( Provider.CreateAction( ActionType.Debit, debitorAccount, 20.95M ) );
			transaction3.Add( Provider.CreateAction( ActionType.Credit, creditorAccount3, 20.95M ) );
			transaction3.Commit();

			List<ITransaction> transactions = new List<ITransaction>( Provider.GetTransactions( creditorAccount3, afterTime ) );
			// The bound and transaction3's timestamp go into the failure message to show how they
			// compared.
			Assert.AreEqual( 1, transactions.Count, "after: {0}\ntransaction 3: {1}", afterTime, transaction3.Timestamp );
			Assert.IsTrue( transactions.Exists( delegate( ITransaction trans ) {
				List<IAction> list = new List<IAction>( trans );
				List<IAction> expected = list.FindAll( delegate( IAction action ) {
					return action.Account.Number == creditorAccount3.Number;
				} );
				return expected.Count == 1;
			} ) );

		}


		[Test]
		public void FileProvider_GetTransactions_For_Account_After_And_Before()
		{
			IAccount bankAccount1 = Provider.CreateAccount( 11, AccountType.Expense );
			IAccount debitorAccount2 = Provider.CreateAccount( 12, AccountType.Revenue );
			IAccount creditorAccount3 = Provider.CreateAccount( 13, AccountType.Revenue );
			DateTimeOffset timestamp1 = DateTimeOffset.Now;
			DateTimeOffset timestamp2 = timestamp1.AddMilliseconds( 1 );
			ITransaction transaction1 = Provider.CreateTransaction( timestamp2 );
			transaction1.Add( Provider.CreateAction( ActionType.Debit, bankAccount1, 20.95M ) );
			transaction1.Add( Provider.CreateAction( ActionType.Credit, debitorAccount2, 20.95M ) );
			transaction1.Commit();
			// With t = timestamp1: transaction1 is at t+1, afterTime is t+2 (equal to timestamp3,
			// given Timestamp returns the value passed in), transaction2 is at t+2, transaction3
			// at t+3, and the upper bound passed below is t+3.
			DateTimeOffset afterTime = transaction1.Timestamp.AddMilliseconds( 1 );
			DateTimeOffset timestamp3 = timestamp2.AddMilliseconds( 1 );
			ITransaction transaction2 = Provider.CreateTransaction( timestamp3 );
			transaction2.Add( Provider.CreateAction( ActionType.Debit, bankAccount1, 20.95M ) );
			transaction2.Add( Provider.CreateAction( ActionType.Credit, creditorAccount3, 20.95M ) );
			transaction2.Commit();
			DateTimeOffset timestamp4 = timestamp3.AddMilliseconds( 1 );
			ITransaction transaction3 = Provider.CreateTransaction( timestamp4 );
			transaction3.Add( Provider.CreateAction( ActionType.Debit, bankAccount1, 20.95M ) );
			transaction3.Add( Provider.CreateAction( ActionType.Credit, creditorAccount3, 20.95M ) );
			transaction3.Commit();

			// All three transactions involve account 11; transaction1 falls before the window
			// while transaction2 and transaction3 sit exactly on its lower and upper bound, so the
			// expected count of 1 requires exactly one of the two bounds to be inclusive.
			List<ITransaction> transactions = new List<ITransaction>( Provider.GetTransactions( bankAccount1, afterTime, timestamp4 ) );
			Assert.AreEqual( 1, transactions.Count, "after: {0}\nbefore: {1}", afterTime, timestamp4 );
			Assert.AreEqual( 1, transactions.FindAll( delegate( ITransaction trans ) {
				List<IAction> list = new List<IAction>( trans );
				List<IAction> expected = list.FindAll( delegate( IAction action ) {
					return action.Account.Number == bankAccount1.Number;
				} );
				return expected.Count == 1;
			} ).Count );
		}
	}
}
