using System;
using System.Collections.Generic;

namespace monengine4net
{
    /**It is not specified if an transaction is committed or not.
 * There are a couple of conditions that must be met for a valid transaction this is to check that the debit-sums
 * are equal to the credit sums*/
   public interface ITransaction : IList<IAction>
   {
      /// <summary>
      /// A valid transaction has equal debit and credit sums over its actions; the interface does
      /// not say Commit checks this.
      /// </summary>
      void Commit();

          Guid ID
      {
         get;
         set;
      }
      DateTimeOffset Timestamp
      {
         get;
         set;
      }

      String Description
      {
          get; set;
      }
      /// <summary>
      /// No setter here, so callers of this interface cannot mark a transaction committed.
      /// </summary>
      Boolean IsCommitted
      {
         get;
      }

   }
}
