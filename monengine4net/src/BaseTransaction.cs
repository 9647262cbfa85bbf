/*
 * A transaction is itself a list of debit and credit actions, and subclasses supply its ID,
 * timestamp, description and committed state. Add refuses new actions once IsCommitted reports
 * true. Commit here only checks that total debits equal total credits, and overrides can add work
 * to it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace monengine4net
{
    public abstract class BaseTransaction : List<IAction>, ITransaction
{
   public abstract DateTimeOffset Timestamp
   {
      get;
      set;
   }

   public abstract String Description
   {
       get; set;
   }

   public abstract Boolean IsCommitted
   {
      get;
   }


   public abstract Guid ID
   {
      get;
      set;
   }

   /**Verifies that the sum of debit equals the sum of credit. Throws runtime exception otherwise.*/
   protected virtual void VerifyBalance()
   {
      decimal debitSum = 0;
      decimal creditSum = 0;
      foreach (IAction action in this)
      {
         // Any type other than Debit counts as a credit. For example, debits of 100 against
         // credits of 60 and 40 give sums of 100 each, so the transaction balances.
         if (action.Type == ActionType.Debit)
         {
            debitSum += action.Amount;
         }
         else
         {
            creditSum += action.Amount;
         }
      }
      if (debitSum != creditSum)
      {
         throw new UnbalancedTransactionException(this, String.Format("Debit={0}, Credit={1}", debitSum, creditSum));
      }
   }

   public new virtual void Add(IAction action)
   {
      if (IsCommitted)
         throw new Exception("IsCommited");
      base.Add(action);
   }

   public virtual void Commit()
   {
      VerifyBalance();
   }

   public event PropertyChangedEventHandler PropertyChanged;

   protected void OnPropertyChanged(String propertyName)
   {
      if (PropertyChanged != null)
         PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
   }
}
}
