using System;


namespace monengine4net
{
    /// <summary>
    /// One entry of a transaction, pairing an amount and a Type with an Account.
    /// </summary>
    public interface IAction
    {
        decimal Amount
        {
            get; set;
        }

        ActionType Type
        {
            get; set;
        }
    
        IAccount Account
        {
            get; set;
        }
    }
}
