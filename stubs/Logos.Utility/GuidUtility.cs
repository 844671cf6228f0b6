// Stand-in for Logos.Utility.GuidUtility: name-based (version 5, SHA-1) UUIDs, handed on to package UUIDNext.
using System;

namespace Logos.Utility
{
    public static class GuidUtility
    {
        /// <summary>
        /// The same namespace and name always give the same Guid.
        /// </summary>
        public static Guid Create(Guid namespaceId, string name)
        {
            return UUIDNext.Uuid.NewNameBased(namespaceId, name);
        }
    }
}
