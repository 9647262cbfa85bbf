/*
 * Sets the contract each storage provider implements: creating and looking up accounts, building
 * actions and transactions, and querying transactions by account with optional time bounds.
 * MonengineManager creates subclasses by configured type name and initializes them through
 * ProviderBase.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Provider;

namespace monengine4net
{
    public abstract class MonengineProviderBase : ProviderBase, IDisposable
{
   public abstract IAccount CreateAccount(int number, AccountType type);
   public abstract IAccount GetAccount(int number);
   public abstract IList<IAccount> GetAccounts(int from, int limit);
   public virtual IList<IAccount> GetAccounts()
   {
   	   // Starts at index 0 with Int32.MaxValue as the limit, so all accounts are requested.
   	   return GetAccounts(0, Int32.MaxValue);
   }


   public abstract IAction CreateAction(ActionType type, IAccount account, decimal amount);

   public abstract ITransaction CreateTransaction(DateTimeOffset timestamp);

   public abstract IList<ITransaction> GetTransactions();
   public abstract IList<ITransaction> GetTransactions(IAccount account);
   public abstract IList<ITransaction> GetTransactions(IAccount account, DateTimeOffset? after);
   public abstract IList<ITransaction> GetTransactions(IAccount account, DateTimeOffset? after, DateTimeOffset? before);

   public virtual void Dispose()
   {
   }
}
}
