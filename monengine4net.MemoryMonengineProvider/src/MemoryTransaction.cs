/*
 * Holds a transaction's timestamp, description, ID and commit flag, and on commit applies each of
 * its actions to the account that action names. The commit flag has no public setter and is set
 * only inside Commit.
 */
using System;
using monengine4net;

namespace monengine4net.Provider
{
    public class MemoryTransaction : BaseTransaction
    {
        private DateTimeOffset timestamp_;
        private String description_;
        private Boolean isCommitted_;
        private Guid id_;

        public MemoryTransaction(DateTimeOffset timestamp)
        {
            Timestamp = timestamp;
        }

        public override void Commit()
        {
            // The base commit runs before any account balance is changed.
            base.Commit();
            foreach (IAction action in this)
            {
                switch (action.Type)
                {
                    case (ActionType.Credit):
                        action.Account.Credit(action.Amount, this);
                        break;
                    case (ActionType.Debit):
                        action.Account.Debit(action.Amount, this);
                        break;
                    // Action types other than Credit and Debit are skipped with no effect.
                    default:
                        break;
                }
            }

            // The flag is set only after every action has been applied. If an account call throws,
            // it stays false, and the provider's queries keep hiding this transaction.
            isCommitted_ = true;
        }

        public override DateTimeOffset Timestamp
        {
            get { return timestamp_; }
            set { timestamp_ = value; }
        }

        public override String Description
        {
            get { return description_; }
            set { description_ = value; }
        }

        public override Boolean IsCommitted
        {
            get { return isCommitted_; }
        }

        public override Guid ID
        {
            get { return id_; }
            set { id_ = value; }
        }
    }

}
