/*
 * Lock record for a replication target, holding three flags (add, attach, consolidate) and six
 * owner and instance GUIDs. It converts both ways to an underscore-separated string. Writing a
 * record out and parsing it back gives the same values, so the string form can be stored and read
 * again.
 */
using System;

namespace Lannoto.Providers.Replication.Data
{
    internal struct ReplicationLockState
    {
        public bool Add;
        public bool Attach;
        public bool Consolidate;
        public Guid Owner, OwnerInstance, AttachOwner, AttachOwnerInstance, RollbackOwner, RollbackInstance;

        public ReplicationLockState(bool add, bool attach, bool consolidate, Guid owner, Guid ownerInstance, Guid attachOwner, Guid attachOwnerInstance, Guid rollbackOwner, Guid rollbackInstance)
        {
            Add = add;
            Attach = attach;
            Consolidate = consolidate;
            Owner = owner;
            OwnerInstance = ownerInstance;
            AttachOwner = attachOwner;
            AttachOwnerInstance = attachOwnerInstance;
            RollbackOwner = rollbackOwner;
            RollbackInstance = rollbackInstance;
        }

        /// <summary>
        /// Because this conversion is implicit, a plain string assignment can throw. A null string,
        /// a wrong number of parts or a bad GUID all become InvalidCastException.
        /// </summary>
        public static implicit operator ReplicationLockState(string x)
        {
            try
            {
                var split = x.Split('_');
                if (split.Length != 9)
                    throw new Exception();
                // Any flag text other than "0" reads as true. Each GUID must be 32 hex digits with
                // no hyphens.
                return new ReplicationLockState("0" != split[0], "0" != split[1], "0" != split[2], Guid.ParseExact(split[3], "n"), Guid.ParseExact(split[4], "n"), Guid.ParseExact(split[5], "n"), Guid.ParseExact(split[6], "n"), Guid.ParseExact(split[7], "n"), Guid.ParseExact(split[8], "n"));
            }
            catch
            {
                throw new InvalidCastException();
            }
        }

        public static implicit operator string(ReplicationLockState x)
        {
            // Flags are written as '1' or '0', and GUIDs use the "n" format, which never contains
            // '_'. Splitting the result therefore always yields exactly nine parts.
            return $"{(x.Add ? '1' : '0')}_{(x.Attach ? '1' : '0')}_{(x.Consolidate ? '1' : '0')}_{x.Owner.ToString("n")}_{x.OwnerInstance.ToString("n")}_{x.AttachOwner.ToString("n")}_{x.AttachOwnerInstance.ToString("n")}_{x.RollbackOwner.ToString("n")}_{x.RollbackInstance.ToString("n")}";
        }

        public override string ToString()
        {
            // Returns the underscore-separated form through the implicit string operator.
            return this;
        }
    }
}
