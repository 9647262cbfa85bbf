/*
 * Holds an action's type, account and amount, and checks none of them.
 */
using System;

namespace monengine4net.Provider
{
    public class BaseAction : IAction
    {
        private decimal amount_;
        private ActionType type_;
        private IAccount account_;

        /// <summary>
        /// The amount is stored as given with no sign check, and the direction comes only from
        /// type.
        /// </summary>
        public BaseAction(ActionType type, IAccount account, decimal amount)
        {
            Type = type;
            Account = account;
            Amount = amount;
        }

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

        /// <summary>
        /// Public setters let an action be changed even after it has been added to a transaction.
        /// </summary>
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
    }
}
