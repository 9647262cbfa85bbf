/*
 * NUnit tests that check account, action and transaction behaviour against every provider listed
 * by MonengineManager.Providers, running each test body once per provider through ExecuteTest.
 * Before every test, TestSetup copies clean.monengine4net.xml from the test assembly's folder over
 * monengine4net.xml beside the FileMonengineProvider assembly. The tests create accounts and post
 * direct debits or credits to them. They also build transactions from actions, commit them, and
 * query accounts and transactions by number, by page, by account and by time window, asserting the
 * resulting balances and counts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using monengine4net.FileMonengineProvider;
using NUnit.Framework;

namespace monengine4net.UnitTests
{
	[TestFixture]
	public class ProviderTests
	{

		[TestFixtureSetUp]
		public void TestFixtureSetUp()
		{
		}

		[SetUp]
		public void TestSetup()
		{
			// CodeBase gives the assembly's location as a file URI, and LocalPath turns it into a
			// plain filesystem path.
			string testsPath = new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath;
			string testsFolder = Path.GetDirectoryName(testsPath);
			string sourceName = Path.Combine(testsFolder, "clean.monengine4net.xml");

			// The provider assembly may sit in a different folder from the tests, so its own
			// location is resolved the same way.
			string providerPath = new Uri(typeof(FileMonengineProvider.FileMonengineProvider).Assembly.CodeBase).LocalPath;
			string providerFolder = Path.GetDirectoryName(providerPath);
			string destName = Path.Combine(providerFolder, "monengine4net.xml");

			// Overwrite is true so a file left by an earlier test is replaced; File.Copy throws if
			// the source file is absent.
			File.Copy(sourceName, destName, true);
		}

		[Test]
		public void Providers_Instantiate()
		{
			ExecuteTest(provider => {
				Assert.IsTrue(provider.Name.EndsWith("MonengineProvider"));
			});
		}

		[Test]
		public void Providers_CreateAccount()
		{
			ExecuteTest(provider => {
				// A freshly created account must start at a zero balance.
				IAccount account = provider.CreateAccount(11, AccountType.Bank);
				Assert.AreEqual(0, account.Balance);
			});
		}

		[Test]
		public void Providers_CreateAction()
		{
			ExecuteTest(provider => {
				IAccount account = provider.CreateAccount(11, AccountType.Bank);
				// This test passes as long as CreateAction returns without throwing.
				IAction action = provider.CreateAction(ActionType.Credit, account, 10);
			});
		}

		[Test]
		public void Providers_CreateTransaction()
		{
			ExecuteTest(provider => {
				IAccount bankAccount1 = provider.CreateAccount(11, AccountType.Bank);
				IAccount debitAccount2 = provider.CreateAccount(12, AccountType.Debit);
				IAccount creditAccount3 = provider.CreateAccount(13, AccountType.Credit);
				IAccount equityAccount4 = provider.CreateAccount(14, AccountType.Equity);

				// Direct postings take null as the second argument and change the balance at once:
				// debiting an empty Bank account gives 100.25.
				bankAccount1.Debit(100.25m, null);
				Assert.AreEqual(100.25m, bankAccount1.Balance);

				// Crediting an empty Debit-type account raises its balance, here to 50.75.
				debitAccount2.Credit(50.75m, null);
				Assert.AreEqual(50.75m, debitAccount2.Balance);

				ITransaction trans = provider.CreateTransaction(DateTimeOffset.Now);
				trans.Add(provider.CreateAction(ActionType.Credit, creditAccount3, 20.95m));
				trans.Add(provider.CreateAction(ActionType.Debit, bankAccount1, 20.95m));

				// Actions added to an uncommitted transaction must leave balances untouched.
				Assert.AreEqual(0, creditAccount3.Balance);
				Assert.AreEqual(100.25m, bankAccount1.Balance);
				trans.Commit();

				// After commit, the credited Credit-type account goes from 0 to 20.95 and the
				// debited Bank account from 100.25 to 121.20.
				Assert.AreEqual(20.95m, creditAccount3.Balance);
				Assert.AreEqual(121.20m, bankAccount1.Balance);

				// The reverse direction: the Liability account is credited to 21.20, then debiting
				// it by 21.20 brings it to 0, and crediting Bank by 21.20 lowers it from 121.20 to
				// 100.
				IAccount loan = provider.CreateAccount(15, AccountType.Liability);
				loan.Credit(21.20m, null);
				trans = provider.CreateTransaction(DateTimeOffset.Now);
				trans.Add(provider.CreateAction(ActionType.Debit, loan, 21.20m));
				trans.Add(provider.CreateAction(ActionType.Credit, bankAccount1, 21.20m));
				trans.Commit();
				Assert.AreEqual(100m, bankAccount1.Balance);
				Assert.AreEqual(0m, loan.Balance);
			});
		}

		[Test]
		public void Providers_Commit_Unbalanced_Transaction()
		{
			ExecuteTest(provider => {
				IAccount bankAccount1 = provider.CreateAccount(11, AccountType.Bank);
				IAccount creditAccount2 = provider.CreateAccount(12, AccountType.Debit);
				ITransaction trans = provider.CreateTransaction(DateTimeOffset.Now);
				trans.Add(provider.CreateAction(ActionType.Debit, bankAccount1, 20.95m));
				// Debits total 20.95 and credits total 20.951; a difference of only 0.001 must
				// still make Commit throw.
				trans.Add(provider.CreateAction(ActionType.Credit, creditAccount2, 20.951m));
				try
				{
					trans.Commit();
					Assert.Fail("Expected UnbalancedTransactionException");
				}
				catch(UnbalancedTransactionException ex){
				}
			});
		}

		[Test]
		public void Providers_Account_Refuses_Negative_Amount_And_Balance()
		{
			ExecuteTest(provider => {
				IAccount expense = provider.CreateAccount(11, AccountType.Expense);
				expense.Debit(10m, null);
				// A negative amount must be rejected even though the balance would stay positive.
				Assert.Throws<ArgumentOutOfRangeException>(() => expense.Debit(-1m, null));
				// Crediting 10.01 would take the Expense balance from 10 to -0.01, so this must
				// also be rejected.
				Assert.Throws<ArgumentOutOfRangeException>(() => expense.Credit(10.01m, null));
				// Both rejected calls must leave the balance exactly as it was.
				Assert.AreEqual(10m, expense.Balance);
			});
		}

		[Test]
		public void Providers_Get_Existing_Account()
		{
			ExecuteTest(provider => {
				IAccount account = provider.CreateAccount(11, AccountType.Bank);
				IAccount check = provider.GetAccount(11);
				// AreEqual compares with Equals, so the fetched account must equal the created
				// one, either as the same instance or through the provider's own equality.
				Assert.AreEqual(account, check);
			});
		}

		[Test]
		public void Providers_Get_Accounts()
		{
			ExecuteTest(provider => {
				// The count is taken before creating the account because the store may already
				// hold accounts.
				IList<IAccount> accounts = provider.GetAccounts();
				IAccount check = provider.CreateAccount(11, AccountType.Bank);
				IAccount account = provider.GetAccount(11);
				IList<IAccount> accounts2 = provider.GetAccounts();

				Assert.AreEqual(accounts.Count + 1, accounts2.Count);
			});
		}

		[Test]
		public void Providers_Get_Accounts_Limit()
		{
			ExecuteTest(provider => {
				IAccount account1 = provider.CreateAccount(11, AccountType.Bank);
				IAccount account2 = provider.CreateAccount(12, AccountType.Bank);
				IAccount account3 = provider.CreateAccount(13, AccountType.Bank);
				IAccount account4 = provider.CreateAccount(14, AccountType.Bank);

				// With accounts 11 to 14 present, the call with 11 and 2 must return exactly two
				// of them.
				IList<IAccount> accounts2 = provider.GetAccounts(11, 2);

				Assert.AreEqual(2, accounts2.Count);
			});
		}

		[Test]
		public void Providers_GetTransactions_All()
		{
			ExecuteTest(provider => {
				// The baseline count matters because the store may already contain committed
				// transactions.
				int transactionOriginalCount = provider.GetTransactions().Count;

				IAccount bankAccount1 = provider.CreateAccount(11, AccountType.Bank);
				IAccount debitAccount2 = provider.CreateAccount(12, AccountType.Debit);

				ITransaction trans1 = provider.CreateTransaction(DateTimeOffset.Now);
				trans1.Add(provider.CreateAction(ActionType.Debit, bankAccount1, 20.95m));
				trans1.Add(provider.CreateAction(ActionType.Credit, debitAccount2, 20.95m));

				ITransaction trans2 = provider.CreateTransaction(DateTimeOffset.Now);

				IList<ITransaction> transactions = provider.GetTransactions();
				// Transactions that have been created but not committed must not appear in the
				// list.
				Assert.AreEqual(transactionOriginalCount, transactions.Count);

				trans1.Commit();
				transactions = provider.GetTransactions();
				Assert.AreEqual(transactionOriginalCount+1, transactions.Count);

				// trans2 has no actions, so its debit and credit totals are both zero; it must
				// still commit and be listed.
				trans2.Commit();
				transactions = provider.GetTransactions();
				Assert.AreEqual(transactionOriginalCount+2, transactions.Count);
			});
		}

		[Test]
		public void Providers_GetTransactions_For_Account()
		{
			ExecuteTest(provider => {
				IAccount bankAccount1 = provider.CreateAccount(11, AccountType.Bank);
				IAccount debitAccount2 = provider.CreateAccount(12, AccountType.Debit);
				IAccount creditorAccount3 = provider.CreateAccount(13, AccountType.Debit);

				ITransaction trans1 = provider.CreateTransaction(DateTimeOffset.Now);
				trans1.Add(provider.CreateAction(ActionType.Debit, bankAccount1, 20.95m));
				trans1.Add(provider.CreateAction(ActionType.Credit, debitAccount2, 20.95m));
				trans1.Commit();

				ITransaction trans2 = provider.CreateTransaction(DateTimeOffset.Now);
				trans2.Add(provider.CreateAction(ActionType.Debit, bankAccount1, 20.95m));
				trans2.Add(provider.CreateAction(ActionType.Credit, creditorAccount3, 20.95m));
				trans2.Commit();

				// Account 13 takes part only in trans2, so exactly one transaction is expected.
				List<ITransaction> checkList = new List<ITransaction>(provider.GetTransactions(creditorAccount3));
				Assert.AreEqual(1, checkList.Count);
				Assert.IsTrue(checkList.Exists(trans=> {
					// A transaction enumerates its actions, which is how it is copied into a list
					// here; accounts are matched by Number.
					List<IAction> actions = new List<IAction>(trans);
					List<IAction> checkActions = actions.FindAll(action=> action.Account.Number == creditorAccount3.Number);
					return checkActions.Count == 1;
				}));
			});
		}

		[Test]
		public void Providers_GetTransactions_For_Account_After()
		{
			ExecuteTest(provider => {
				IAccount bankAccount1 = provider.CreateAccount(11, AccountType.Bank);
				IAccount debitAccount2 = provider.CreateAccount(12, AccountType.Debit);
				IAccount creditorAccount3 = provider.CreateAccount(13, AccountType.Debit);

				ITransaction trans1 = provider.CreateTransaction(DateTimeOffset.Now);
				trans1.Add(provider.CreateAction(ActionType.Debit, bankAccount1, 20.95m));
				trans1.Add(provider.CreateAction(ActionType.Credit, debitAccount2, 20.95m));
				trans1.Commit();

				ITransaction trans2 = provider.CreateTransaction(DateTimeOffset.Now);
				// after is taken once trans2's timestamp already exists, plus 1 ms, and trans3 is
				// stamped 1 ms after that, so only trans3 lies past after.
				DateTimeOffset after = DateTimeOffset.Now.AddMilliseconds(1);
				trans2.Add(provider.CreateAction(ActionType.Debit, bankAccount1, 20.95m));
				trans2.Add(provider.CreateAction(ActionType.Credit, creditorAccount3, 20.95m));
				trans2.Commit();

				ITransaction trans3 = provider.CreateTransaction(after.AddMilliseconds(1));
				trans3.Add(provider.CreateAction(ActionType.Debit, bankAccount1, 20.95m));
				trans3.Add(provider.CreateAction(ActionType.Credit, creditorAccount3, 20.95m));
				trans3.Commit();

				List<ITransaction> checkList = new List<ITransaction>(provider.GetTransactions(creditorAccount3, after));
				Assert.AreEqual(1, checkList.Count);
				Assert.IsTrue(checkList.Exists(trans => {
					List<IAction> actions = new List<IAction>(trans);
					List<IAction> checkActions = actions.FindAll(action => action.Account.Number == creditorAccount3.Number);
					return checkActions.Count == 1;
				}));
			});
		}

		[Test]
		public void Providers_GetTransactions_For_Account_Before()
		{
			ExecuteTest(provider => {
				IAccount bankAccount1 = provider.CreateAccount(11, AccountType.Bank);
				IAccount debitAccount2 = provider.CreateAccount(12, AccountType.Debit);
				IAccount creditorAccount3 = provider.CreateAccount(13, AccountType.Debit);

				ITransaction trans1 = provider.CreateTransaction(DateTimeOffset.Now);
				trans1.Add(provider.CreateAction(ActionType.Debit, bankAccount1, 20.95m));
				trans1.Add(provider.CreateAction(ActionType.Credit, debitAccount2, 20.95m));
				trans1.Commit();

				ITransaction trans2 = provider.CreateTransaction(DateTimeOffset.Now);
				// before lies after the timestamps of trans1 and trans2, and trans3 is stamped 1
				// ms past it.
				DateTimeOffset before = DateTimeOffset.Now.AddMilliseconds(1);
				trans2.Add(provider.CreateAction(ActionType.Debit, bankAccount1, 20.95m));
				trans2.Add(provider.CreateAction(ActionType.Credit, creditorAccount3, 20.95m));
				trans2.Commit();

				ITransaction trans3 = provider.CreateTransaction(before.AddMilliseconds(1));
				trans3.Add(provider.CreateAction(ActionType.Debit, bankAccount1, 20.95m));
				trans3.Add(provider.CreateAction(ActionType.Credit, creditorAccount3, 20.95m));
				trans3.Commit();

				// Passing null for the start bound leaves only the end bound; account 11 is in all
				// three transactions, but only trans1 and trans2 precede before.
				List<ITransaction> checkList = new List<ITransaction>(provider.GetTransactions(bankAccount1, null, before));
				Assert.AreEqual(2, checkList.Count);
				// Each matching transaction must hold exactly one action on account 11.
				Assert.AreEqual(2, checkList.FindAll(trans=> {
					List<IAction> actions = new List<IAction>(trans);
					List<IAction> checkActions = actions.FindAll(action => action.Account.Number == bankAccount1.Number);
					return checkActions.Count == 1;
				}).Count);
			});
		}

		[Test]
		public void Providers_GetTransactions_For_Account_After_And_Before()
		{
			ExecuteTest(provider => {
				IAccount bankAccount1 = provider.CreateAccount(11, AccountType.Bank);
				IAccount debitAccount2 = provider.CreateAccount(12, AccountType.Debit);
				IAccount creditorAccount3 = provider.CreateAccount(13, AccountType.Debit);

				// Explicit timestamps make the window exact: trans1 at now+1 ms, trans2 at now+2
				// ms, trans3 at now+3 ms.
				DateTimeOffset now = DateTimeOffset.Now;
				DateTimeOffset now2 = now.AddMilliseconds(1);

				ITransaction trans1 = provider.CreateTransaction(now2);
				trans1.Add(provider.CreateAction(ActionType.Debit, bankAccount1, 20.95m));
				trans1.Add(provider.CreateAction(ActionType.Credit, debitAccount2, 20.95m));
				trans1.Commit();

				// If Timestamp returns the value passed in, after is now+2 ms, exactly trans2's
				// stamp.
				DateTimeOffset after = trans1.Timestamp.AddMilliseconds(1);
				DateTimeOffset now3 = now2.AddMilliseconds(1);

				ITransaction trans2 = provider.CreateTransaction(now3);
				trans2.Add(provider.CreateAction(ActionType.Debit, bankAccount1, 20.95m));
				trans2.Add(provider.CreateAction(ActionType.Credit, creditorAccount3, 20.95m));
				trans2.Commit();

				// before equals trans3's stamp, now+3 ms.
				DateTimeOffset before = now3.AddMilliseconds(1);

				ITransaction trans3 = provider.CreateTransaction(before);
				trans3.Add(provider.CreateAction(ActionType.Debit, bankAccount1, 20.95m));
				trans3.Add(provider.CreateAction(ActionType.Credit, creditorAccount3, 20.95m));
				trans3.Commit();

				// Expecting only trans2 means a transaction stamped exactly at after is included,
				// while one stamped exactly at before is excluded.
				List<ITransaction> checkList = new List<ITransaction>(provider.GetTransactions(bankAccount1, after, before));
				Assert.AreEqual(1, checkList.Count);
				Assert.AreEqual(1, checkList.FindAll(trans => {
					List<IAction> actions = new List<IAction>(trans);
					List<IAction> checkActions = actions.FindAll(action => action.Account.Number == bankAccount1.Number);
					return checkActions.Count == 1;
				}).Count);
			});
		}

		[Test]
		public void Providers_Transaction_Add_After_Commited()
		{
			ExecuteTest(provider => {
				IAccount bankAccount1 = provider.CreateAccount(11, AccountType.Bank);
				IAccount creditAccount2 = provider.CreateAccount(12, AccountType.Debit);
				ITransaction trans = provider.CreateTransaction(DateTimeOffset.Now);
				trans.Add(provider.CreateAction(ActionType.Debit, bankAccount1, 20.95m));
				trans.Add(provider.CreateAction(ActionType.Credit, creditAccount2, 20.95m));
				trans.Commit();
				try
				{
					trans.Add(provider.CreateAction(ActionType.Credit, creditAccount2, 20.95m));
					Assert.Fail("Expected exception because the action was added after the transaction was commited");
				}
				catch (Exception ex) when (!(ex is AssertionException))
				{
				}
			});
		}

		/// <summary>
		/// The same test body runs against each provider in turn, with no setup between them. A
		/// failing assertion ends the loop, so later providers are not exercised. The console line
		/// is written only after a provider's run has succeeded.
		/// </summary>
		private void ExecuteTest(Action<MonengineProviderBase> action)
		{
			foreach(MonengineProviderBase provider in MonengineManager.Providers)
			{
				action(provider);
				Console.WriteLine("Finished executing test using {0}", provider);
			}
		}
	}
}
