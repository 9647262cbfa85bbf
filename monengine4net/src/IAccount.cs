using System;
using System.ComponentModel;

namespace monengine4net
{
    /// <summary>
    /// Balance has no setter in this interface; Debit and Credit, each tied to a transaction, are
    /// how it changes.
    /// </summary>
    public interface IAccount : INotifyPropertyChanged
{
   AccountType Type
   {
      get; set;
   }

   Int32 Number
   {
      get; set;
   }

   /**Adds amount to the account's balance. Returns the new balance.*/
   decimal Debit(decimal amount, ITransaction transaction);

   /**Removes amount from the account's balance. Returns the new balance.*/
   decimal Credit(decimal amount, ITransaction transaction);

   /**Gets the current balance; sum of debits and credits.*/
   decimal Balance
   {
      get;
   }

   String Name
   {
      get; set;
   }

   String Description
   {
      get; set;
   }
}
}
