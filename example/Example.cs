/*
 * Builds two accounts through the configured provider and commits a sale whose debit and credit
 * are both 100. It then tries a second transaction whose debit of 50 and credit of 40 differ by
 * 10, and reports the UnbalancedTransactionException if its Commit raises one. It ends by printing
 * every account with its balance and every transaction the provider lists, with its count of
 * actions.
 */
using System;
using monengine4net;

namespace monengine4net.Example
{
    /// <summary>
    /// Books a sale through the provider that the app.config names; with no app.config, the memory provider.
    /// </summary>
    public class Example
    {
        public static void Main(string[] args)
        {
            MonengineProviderBase provider = MonengineManager.Provider;
            IAccount bank = provider.CreateAccount(1, AccountType.Bank);
            IAccount sales = provider.CreateAccount(2, AccountType.Revenue);
            bank.Name = "Bank";
            sales.Name = "Sales";

            // Both actions are added to the transaction before Commit is called on it, and with
            // the file provider that Commit is the step that writes the transaction to disk.
            ITransaction sale = provider.CreateTransaction(DateTimeOffset.Now);
            sale.Add(provider.CreateAction(ActionType.Debit, bank, 100m));
            sale.Add(provider.CreateAction(ActionType.Credit, sales, 100m));
            sale.Commit();

            ITransaction unbalanced = provider.CreateTransaction(DateTimeOffset.Now);
            unbalanced.Add(provider.CreateAction(ActionType.Debit, bank, 50m));
            unbalanced.Add(provider.CreateAction(ActionType.Credit, sales, 40m));
            try
            {
                unbalanced.Commit();
            }
            catch (UnbalancedTransactionException e)
            {
                // The refused transaction was still created through the provider, so whether it
                // appears in the listing below depends on what GetTransactions returns.
                Console.WriteLine("Refused the unbalanced transaction: {0}", e.Message);
            }

            foreach (IAccount account in provider.GetAccounts())
                Console.WriteLine("Account {0} {1} ({2}): {3}", account.Number, account.Name, account.Type, account.Balance);
            foreach (ITransaction transaction in provider.GetTransactions())
                Console.WriteLine("Transaction of {0:u}: {1} actions", transaction.Timestamp, transaction.Count);
        }
    }
}
