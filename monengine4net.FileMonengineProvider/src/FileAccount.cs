using System;
using monengine4net;
using monengine4net.Provider;

namespace monengine4net.FileMonengineProvider
{
    /// <summary>
    /// A memory account read back from the file, with the balance that the file kept
    /// </summary>
    public class FileAccount : MemoryAccount
    {
        public FileAccount(Int32 number, AccountType type, decimal balance)
            : base(number, type)
        {
            // Replaces the zero balance that a new account starts with by the balance kept in the
            // file.
            Balance = balance;
        }
    }
}
