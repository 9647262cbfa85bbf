/*
 * Defines an in-memory account whose constructor sets only its number and type.
 */
using System;
using monengine4net;

namespace monengine4net.Provider
{
    public class MemoryAccount : BaseAccount
    {
        public MemoryAccount(Int32 number, AccountType type)
        {
            Number = number;
            Type = type;
        }
    }
}
