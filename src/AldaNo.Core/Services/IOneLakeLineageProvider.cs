/*
 * Two positional records with value equality: an item's id, display name and type, and an
 * endpoint's server, database and type.
 */
using System;

namespace AldaNo.Core.Services
{
    public record OneLakeItem(Guid Id, string DisplayName, string ItemType);

    public record OneLakeSqlEndpoint(string Server, string Database, string ItemType);
}
