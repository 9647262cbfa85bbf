/*
 * Signals a transaction whose debit and credit totals differ, and VerifyBalance puts both sums in
 * the message.
 */
using System;

namespace monengine4net
{
    public class UnbalancedTransactionException : Exception
{
   public UnbalancedTransactionException(ITransaction transaction)
      : this(transaction, "Difference between debit and credit sums not allowed")
   {}

   public UnbalancedTransactionException(ITransaction transaction, String message)
      : base(message)
   { }
}
}
