/*
 * Persists the memory provider's accounts and transactions as XML in a file beside the assembly.
 * Initialize reads the file back into the inherited collections, accounts first so that each
 * stored action can find its account by number. After that, Save rewrites the whole file whenever
 * an account is created or raises PropertyChanged, and whenever a FileTransaction commits or
 * changes its description once committed. Creating a transaction writes nothing.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Xml.Linq;
using monengine4net;
using monengine4net.Provider;

namespace monengine4net.FileMonengineProvider
{
    /// <summary>
    /// Keeps the accounts and committed transactions of the memory provider in monengine4net.xml,
    /// beside this assembly, and writes that file again after every change.
    /// </summary>
    public class FileMonengineProvider : MemoryMonengineProvider
    {
        private String fileName_;

        public override void Initialize(String name, NameValueCollection config)
        {
            base.Initialize(name, config);
            // CodeBase is a URI, so it goes through Uri.LocalPath to become a file path before the
            // folder is taken.
            String folder = Path.GetDirectoryName(new Uri(typeof(FileMonengineProvider).Assembly.CodeBase).LocalPath);
            fileName_ = Path.Combine(folder, "monengine4net.xml");
            // With no file the provider starts empty, and the file first appears at the first
            // Save.
            if (!File.Exists(fileName_))
                return;

            XElement root = XDocument.Load(fileName_).Root;
            foreach (XElement element in root.Elements("account"))
            {
                // Enum.Parse reads back the member name that Save wrote when it turned the enum
                // value into attribute text.
                AccountType type = (AccountType)Enum.Parse(typeof(AccountType), (String)element.Attribute("type"));
                // The non-nullable casts fail when number or balance is missing, while the string
                // casts below give null for an absent name or description.
                IAccount account = new FileAccount((Int32)element.Attribute("number"), type, (decimal)element.Attribute("balance"));
                account.Name = (String)element.Attribute("name");
                account.Description = (String)element.Attribute("description");
                // The handler is attached only after balance, name and description are set, so
                // reading the file does not set off a Save for each of them.
                account.PropertyChanged += Account_PropertyChanged;
                accounts_.Add(account.Number, account);
            }
            foreach (XElement element in root.Elements("transaction"))
            {
                List<IAction> actions = new List<IAction>();
                foreach (XElement action in element.Elements("action"))
                {
                    ActionType type = (ActionType)Enum.Parse(typeof(ActionType), (String)action.Attribute("type"));
                    // An action whose account number was not among the accounts read above cannot
                    // be looked up here, and Initialize stops.
                    actions.Add(new BaseAction(type, accounts_[(Int32)action.Attribute("account")], (decimal)action.Attribute("amount")));
                }
                ITransaction transaction = new FileTransaction(this, (DateTimeOffset)element.Attribute("timestamp"), actions, (String)element.Attribute("description"));
                // The constructor gives every transaction a new Guid, so the stored id is put back
                // afterwards.
                transaction.ID = (Guid)element.Attribute("id");
                transactions_.Add(transaction);
            }
        }

        public override IAccount CreateAccount(Int32 number, AccountType type)
        {
            IAccount account = base.CreateAccount(number, type);
            // Subscribing here makes every later change of Name, Description or Balance rewrite
            // the file, so in the example each Name assignment is one write.
            account.PropertyChanged += Account_PropertyChanged;
            Save();
            return account;
        }

        public override ITransaction CreateTransaction(DateTimeOffset timestamp)
        {
            // Unlike CreateAccount, this neither saves nor subscribes, and the file learns of the
            // transaction only when it commits.
            ITransaction transaction = new FileTransaction(this, timestamp);
            transactions_.Add(transaction);
            return transaction;
        }

        private void Account_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Save();
        }

        /// <summary>
        /// Writes every account and every committed transaction to the file
        /// </summary>
        internal void Save()
        {
            // Each call builds the whole document anew and overwrites the file, so its cost grows
            // with the number of accounts and transactions.
            XElement root = new XElement("monengine4net");
            foreach (IAccount account in accounts_.Values)
            {
                root.Add(new XElement("account",
                    new XAttribute("number", account.Number),
                    new XAttribute("type", account.Type),
                    new XAttribute("balance", account.Balance),
                    Optional("name", account.Name),
                    Optional("description", account.Description)));
            }
            // Transactions come from GetTransactions rather than straight from transactions_, so
            // only what that method returns is stored.
            foreach (ITransaction transaction in GetTransactions())
            {
                XElement element = new XElement("transaction",
                    new XAttribute("id", transaction.ID),
                    new XAttribute("timestamp", transaction.Timestamp),
                    Optional("description", transaction.Description));
                foreach (IAction action in transaction)
                {
                    element.Add(new XElement("action",
                        new XAttribute("type", action.Type),
                        new XAttribute("account", action.Account.Number),
                        new XAttribute("amount", action.Amount)));
                }
                root.Add(element);
            }
            root.Save(fileName_);
        }

        private static XAttribute Optional(String name, String value)
        {
            // The XElement constructor ignores null content, so a null name or description is left
            // out of the element rather than written as empty.
            return value == null ? null : new XAttribute(name, value);
        }
    }
}
