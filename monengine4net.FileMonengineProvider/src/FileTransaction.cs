using System;
using System.Collections.Generic;
using monengine4net;
using monengine4net.Provider;

namespace monengine4net.FileMonengineProvider
{
    /// <summary>
    /// A memory transaction that has its provider write the file when it is committed
    /// </summary>
    public class FileTransaction : MemoryTransaction
    {
        private FileMonengineProvider provider_;
        private Boolean isRead_;

        public FileTransaction(FileMonengineProvider provider, DateTimeOffset timestamp)
            : base(timestamp)
        {
            provider_ = provider;
            // Every transaction gets a new ID, including ones read from the file. The loader
            // overwrites it with the stored ID.
            ID = Guid.NewGuid();
        }

        /// <summary>
        /// A transaction read back from the file, committed already
        /// </summary>
        public FileTransaction(FileMonengineProvider provider, DateTimeOffset timestamp, IEnumerable<IAction> actions, String description)
            : this(provider, timestamp)
        {
            AddRange(actions);
            Description = description;
            // Marks a read transaction committed without running base.Commit. Running it would
            // apply amounts to balances the file already holds.
            isRead_ = true;
        }

        public override void Commit()
        {
            base.Commit();
            // Saves after base.Commit so the transaction counts as committed and is written. If
            // base.Commit throws, nothing is saved.
            provider_.Save();
        }

        /// <summary>
        /// Has the provider write the file when the description of a committed transaction changes
        /// </summary>
        public override String Description
        {
            get { return base.Description; }
            set
            {
                base.Description = value;
                // A description set before commit is written together with the commit. The read
                // constructor sets Description before isRead_, so loading does not save.
                if (IsCommitted)
                    provider_.Save();
            }
        }

        public override Boolean IsCommitted
        {
            get { return isRead_ || base.IsCommitted; }
        }
    }
}
