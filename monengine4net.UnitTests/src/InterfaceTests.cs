/*
 * Implements minimal in-memory account, action and transaction types against the library
 * interfaces and uses them, plus an NUnit dynamic mock, to pin down expected behaviour without any
 * provider. TestTransaction is a list of TestAction entries; Commit walks them and calls Credit or
 * Debit on each action's account, and TestAccount adjusts its balance by a sign chosen from its
 * account type and refuses to go below zero. The last test repeats the file provider's transaction
 * scenario with the same amounts and expected balances.
 */
using System;
using System.Collections.Generic;
using monengine4net;
using NUnit.Framework;
using NUnit.Mocks;
using System.CodeDom.Compiler;
using Microsoft.CSharp;
using System.ComponentModel;

namespace monengine4net.UnitTests
{
	/// <summary>
	/// This is a strange test class. This is the class I use to sketch out
	/// how the interfaces should behave.
	/// </summary>
	[TestFixture]
	public class InterfaceTests
	{
		class TestAccount : IAccount, INotifyPropertyChanged
		{
			private AccountType type_;
			private int number_;
			private decimal balance_;
			private string name_;
			private string description_;

			/// <summary>
			/// Balance starts at zero; number and type are assigned through the property setters.
			/// </summary>
			public TestAccount( int number, AccountType type )
			{
				balance_ = 0M;
				this.Number = number;
				this.Type = type;
			}

			/// <summary>
			/// Handlers are neither stored nor raised, so subscribing has no effect.
			/// </summary>
			public event PropertyChangedEventHandler PropertyChanged
			{
				add
				{
				}
				remove
				{
				}
			}

			#region IAccount Members

			public AccountType Type
			{
				get
				{
					return type_;
				}
				set
				{
					type_ = value;
				}
			}

			public int Number
			{
				get
				{
					return number_;
				}
				set
				{
					number_ = value;
				}
			}

			/// <summary>
			/// Modifies the balance of the account by the given amount
			/// </summary>
			/// <param name="amount">Amount to modify the account balance by.
			/// Must be positive (trans.Debit) or negative (trans.Credit)</param>
			/// <returns>The new balance of the account</returns>
			/// <exception cref="System.ArgumentOutOfRangeException >">Thrown when 
			/// an account balance is modified to below zero.</exception>
			private decimal Modify( decimal amount )
			{
				// Works on a copy so a rejected change leaves balance_ untouched: balance 10 with
				// amount -20 gives -10, throws, and the balance stays 10.
				decimal newBalance = balance_;
				newBalance += amount;
				if( newBalance < 0 ) {
					throw new ArgumentOutOfRangeException( "Account balance cannot be below zero" );
				}
				balance_ = newBalance;
				return balance_;
			}

			private void VerifyIsPositive( decimal amount ) 
			{
				// Zero passes the check, so a zero amount is accepted and leaves the balance
				// unchanged.
				if( amount < 0 ) {
					throw new ArgumentOutOfRangeException( "You cannot modify an account with a negative value" );
				}				
			}

			/// <summary>
			/// Adds a debit (withdrawal) to the account
			/// </summary>
			/// <param name="amount"></param>
			/// <returns></returns>
			public decimal Debit( decimal amount, ITransaction transaction )
			{
				VerifyIsPositive( amount );
				// Revenue and Equity debits decrease the balance; every other type increases it,
				// so debiting a fresh Expense account by 100.25 gives 100.25.
				switch( Type ) {
					case AccountType.Revenue:
					case AccountType.Equity:
						return Modify( -amount );
					default:
						return Modify( amount );
				}
			}

			/// <summary>
			/// Adds a credit (deposit) to the account
			/// </summary>
			/// <param name="amount"></param>
			/// <returns></returns>
			public decimal Credit( decimal amount, ITransaction transaction )
			{
				VerifyIsPositive( amount );
				// Expense and Liability credits decrease the balance; others increase it, so
				// crediting a fresh Equity account by 20.95 gives 20.95, while crediting a fresh
				// Expense account would throw because the result is negative.
				switch( Type ) {
					case AccountType.Expense:
					case AccountType.Liability:
						return Modify( -amount );
					default:
						return Modify( amount );
				}
			}

			/// <summary>
			/// Read-only: the balance changes only through Debit and Credit.
			/// </summary>
			public decimal Balance
			{
				get
				{
					return balance_;
				}
			}

			#endregion
			#region INamed Members

			public string Name
			{
				get
				{
					return name_;
				}
				set
				{
					name_ = value;
				}
			}

			public string Description
			{
				get
				{
					return description_;
				}
				set
				{
					description_ = value;
				}
			}

			#endregion
		}
		class TestAction : IAction
		{
			private decimal amount_;
			private ActionType type_;
			private IAccount account_;
			private DateTimeOffset timestamp_;

			/// <summary>
			/// Timestamp is not set here and keeps its default until assigned.
			/// </summary>
			public TestAction( ActionType type, IAccount account, decimal amount )
			{
				this.Type = type;
				this.Account = account;
				this.Amount = amount;
			}
			#region IAction Members

			public decimal Amount
			{
				get
				{
					return amount_;
				}
				set
				{
					amount_ = value;
				}
			}

			public ActionType Type
			{
				get
				{
					return type_;
				}
				set
				{
					type_ = value;
				}
			}

			public IAccount Account
			{
				get
				{
					return account_;
				}
				set
				{
					account_ = value;
				}
			}

			public DateTimeOffset Timestamp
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


			#endregion
		}

		/// <summary>
		/// The list base supplies the action storage, enumeration and the Add the tests call
		/// through ITransaction.
		/// </summary>
		class TestTransaction : List<IAction>, ITransaction
		{
			private DateTimeOffset timestamp_;
			private string description_;
			private bool isCommitted_;
			private Guid id_;

			public void Commit()
			{
				// Actions apply in insertion order; if an account throws, the earlier actions stay
				// applied and isCommitted_ remains false, and action types other than Credit and
				// Debit are skipped.
				foreach( IAction action in this ) {
					switch( action.Type ) {
						case ActionType.Credit:
							action.Account.Credit( action.Amount, this );
							break;
						case ActionType.Debit:
							action.Account.Debit( action.Amount, this );
							break;
						default:
							break;
					}
				}
				isCommitted_ = true;
			}

			#region ITransaction Members

			public DateTimeOffset Timestamp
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

			public string Description
			{
				get
				{
					return description_;
				}
				set
				{
					description_ = value;
				}
			}

			public bool IsCommitted
			{
				get
				{ 
					return isCommitted_;
				}
			}

			/// <summary>
			/// ID and Timestamp hold only what callers assign; nothing in this class generates
			/// them.
			/// </summary>
			public Guid ID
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

			#endregion
		}

		[Test]
		public void IAccount_Debit()
		{
			//Arrange
			decimal transactionAmount = 50.25M;
			decimal debitAmount;

			// The expectation states that Debit will be called with (50.25, null) and should
			// return 50.25.
			DynamicMock mock = new DynamicMock( typeof( IAccount ) );
			mock.ExpectAndReturn( "Debit", transactionAmount, transactionAmount, null );

			debitAmount = (decimal)mock.Call( "Debit", transactionAmount, null );
			Assert.AreEqual( transactionAmount, debitAmount );

			// Verify fails if the expected Debit call was never made.
			mock.Verify();
		}

		[Test]
		public void ITransaction_Debit_And_Credit_Accounts()
		{
			IAccount debitorAccount = new TestAccount( 1, AccountType.Expense );
			IAccount debitorAccount2 = new TestAccount( 2, AccountType.Revenue );
			IAccount creditorAccount2 = new TestAccount( 3, AccountType.Equity );
			IAccount creditorAccount3 = new TestAccount( 4, AccountType.Liability );

			debitorAccount.Debit( 100.25M, null );
			Assert.AreEqual( 100.25, debitorAccount.Balance );
			debitorAccount2.Credit( 50.75M, null );
			Assert.AreEqual( 50.75, debitorAccount2.Balance );

			ITransaction transaction = new TestTransaction();
			transaction.Add( new TestAction( ActionType.Credit, creditorAccount2, 20.95M ) );
			transaction.Add( new TestAction( ActionType.Debit, debitorAccount, 20.95M ) );

			Assert.AreEqual( 0, creditorAccount2.Balance );
			Assert.AreEqual( 100.25, debitorAccount.Balance );

			transaction.Commit();

			// Commit credits the Equity account 0 + 20.95 = 20.95 and debits the Expense account
			// 100.25 + 20.95 = 121.2, matching the file provider's results.
			Assert.AreEqual( 20.95, creditorAccount2.Balance );
			Assert.AreEqual( 121.2, debitorAccount.Balance );
		}
	}
}
