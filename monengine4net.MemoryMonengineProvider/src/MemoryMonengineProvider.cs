/*
 * Keeps accounts and transactions in process memory: accounts in a dictionary keyed by number, and
 * transactions in a list in creation order. A transaction is stored as soon as it is created, but
 * every transaction query returns only committed ones, so a transaction appears only after its
 * Commit has set the flag. The account-filtered queries build on each other: each overload narrows
 * the previous one's result by account, then by lower time bound, then by upper time bound.
 */
using System;
using System.Collections.Generic;
using monengine4net;

namespace monengine4net.Provider
{
    public class MemoryMonengineProvider : MonengineProviderBase
    {
        protected Dictionary<Int32, IAccount> accounts_; 
        protected List<ITransaction> transactions_;

        public MemoryMonengineProvider()
        {
            accounts_ = new Dictionary<Int32, IAccount>();
            transactions_ = new List<ITransaction>();
        }

        public override IAccount CreateAccount(Int32 number, AccountType type)
        {
            IAccount account = new MemoryAccount(number, type);
            // Dictionary.Add throws ArgumentException when the number is already present, so each
            // account number can be created only once.
            accounts_.Add(number, account);
            return account;
        }

        public override IAction CreateAction(ActionType type, IAccount account, Decimal amount)
        {
            return new BaseAction(type, account, amount);
        }

        public override ITransaction CreateTransaction(DateTimeOffset timestamp)
        {
            ITransaction transaction = new MemoryTransaction(timestamp);
            transactions_.Add(transaction);
            return transaction;
        }

        public override IAccount GetAccount(Int32 number)
        {
            // The indexer throws KeyNotFoundException for an unknown number instead of returning
            // null.
            return accounts_[number];
        }

        public override IList<IAccount> GetAccounts(Int32 from, Int32 limit)
        {
            Dictionary<Int32, IAccount>.KeyCollection keys = accounts_.Keys;
            List<IAccount> accounts = new List<IAccount>();
            foreach (Int32 key in keys)
            {
                if (key >= from)
                {
                    // The post-decrement counts down the remaining slots, and keys are visited in
                    // the dictionary's enumeration order, not sorted by number. For example, with
                    // keys enumerated as 5, 10, 15, from 8 and limit 1, only account 10 is
                    // returned. A limit of zero or less gives an empty list.
                    if (limit-- > 0)
                        accounts.Add(accounts_[key]);
                }
            }

            return accounts;
        }

        public override IList<ITransaction> GetTransactions()
        {
            return transactions_.FindAll(delegate (ITransaction transaction) { return transaction.IsCommitted; });
        }

        public override IList<ITransaction> GetTransactions(IAccount account)
        {
            List<ITransaction> transactions = new List<ITransaction>(GetTransactions());
            return transactions.FindAll(
                delegate (ITransaction transaction) {
                    foreach (IAction action in transaction)
                    {
                        // Accounts are matched by number, not by object identity, so a different
                        // instance with the same number still matches.
                        if (action.Account.Number == account.Number)
                            return true;
                    }
                    return false;
                }
            );
        }

        public override IList<ITransaction> GetTransactions(IAccount account, DateTimeOffset? after)
        {
            List<ITransaction> transactions = new List<ITransaction>(GetTransactions(account));
            // The lower bound is inclusive and is compared on UtcTicks, so values with different
            // offsets for the same instant compare equal. A null bound skips this filter.
            if (after != null)
                return transactions.FindAll(delegate(ITransaction transaction) { return transaction.Timestamp.UtcTicks >= after.Value.UtcTicks; });
            else
                return transactions;
        }

        public override IList<ITransaction> GetTransactions(IAccount account, DateTimeOffset? after, DateTimeOffset? before)
        {
            List<ITransaction> transactions = new List<ITransaction>(GetTransactions(account, after));
            // The upper bound is exclusive: with after 10:00Z and before 11:00Z, a transaction at
            // 10:00Z is kept and one at 11:00Z is dropped.
            if (before != null)
                return transactions.FindAll(delegate(ITransaction transaction) { return transaction.Timestamp.UtcTicks < before.Value.UtcTicks; });
            else
                return transactions;
        }
    }
}
