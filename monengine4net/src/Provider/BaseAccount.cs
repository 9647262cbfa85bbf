/*
 * Holds an account's number, type, balance, name and description, and applies debits and credits
 * to the balance according to the account type. Name, Description and Balance raise
 * PropertyChanged on each assignment, but Number and Type do not. A debit or credit runs
 * VerifyIsPositive, picks the sign from Type and hands the signed amount to Modify, the only place
 * that refuses a negative result.
 */
using System;
using System.ComponentModel;

namespace monengine4net.Provider
{
    public class BaseAccount : IAccount
    {
        private Int32 number_;
        private AccountType type_;
        private decimal balance_;
        private String name_;
        private String description_;

        public event PropertyChangedEventHandler PropertyChanged;

        public Int32 Number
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

        public decimal Balance
        {
            get
            {
                return balance_;
            }
            // Protected so that a derived account, such as one restored from storage, can set a
            // starting balance, and it raises PropertyChanged just like the public setters do.
            protected set
            {
                balance_ = value;
                OnPropertyChanged("Balance");
            }
        }

        public String Name
        {
            get
            {
                return name_;
            }
            set
            {
                name_ = value;
                OnPropertyChanged("Name");
            }
        }

        public String Description
        {
            get
            {
                return description_;
            }
            set
            {
                description_ = value;
                OnPropertyChanged("Description");
            }
        }

        /**Revenue, Income, Equity and Liability accounts are lowered by a debit, every other account is raised. Returns the new balance.*/
        public decimal Debit(decimal amount, ITransaction transaction)
        {
            VerifyIsPositive(amount);
            // A Revenue account at 0 debited by 10 reaches Modify with -10 and is refused, while a
            // Bank account at 0 debited by 10 becomes 10.
            switch (Type)
            {
                case AccountType.Revenue:
                case AccountType.Income:
                case AccountType.Equity:
                case AccountType.Liability:
                    return Modify(-amount);
                default:
                    return Modify(amount);
            }
        }

        /**Asset, Bank and Expense accounts are lowered by a credit, every other account is raised. Returns the new balance.*/
        public decimal Credit(decimal amount, ITransaction transaction)
        {
            VerifyIsPositive(amount);
            // A Bank account at 100 credited by 30 becomes 70 through Modify(-30), while a Revenue
            // account at 100 credited by 30 becomes 130.
            switch (Type)
            {
                case AccountType.Asset:
                case AccountType.Bank:
                case AccountType.Expense:
                    return Modify(-amount);
                default:
                    return Modify(amount);
            }
        }

        private void VerifyIsPositive(decimal amount)
        {
            // Zero passes this check, so a zero amount leaves the balance unchanged but still
            // raises PropertyChanged through the Balance setter.
            if (amount < 0)
                throw new ArgumentOutOfRangeException("amount", "You cannot modify an account with a negative value");
        }

        private decimal Modify(decimal amount)
        {
            // The check runs before the assignment, so a refused change leaves balance_ as it was
            // and raises no event.
            if (balance_ + amount < 0)
                throw new ArgumentOutOfRangeException("amount", "Account balance cannot be below zero");
            Balance = balance_ + amount;
            return balance_;
        }

        protected void OnPropertyChanged(String propertyName)
        {
            // The null check covers an account that nothing has subscribed to yet, such as one
            // still being built.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
