/*
 * Checks three connection helpers on fixed inputs: the M that the import builders write, the
 * connection-string redactor, and the file credential service. In the credential test, one
 * FileCredentialService with no keyring saves a user and password. A second one over the same
 * folder, given a file keyring that holds a random 32-byte key, must read the same pair back.
 */
using System.Security.Cryptography;
using AldaNo.Core.Connectors;
using AldaNo.Core.Connectors.KeyStorage;
using AldaNo.Core.Helpers;
using Microsoft.Extensions.Logging.Abstractions;

namespace AldaNo.Tests.Core;

/// <summary>Data-source connections: the M an import writes for them, their strings in logs, and their saved credentials.</summary>
public sealed class ConnectionTests : IDisposable
{
    private readonly CoreHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public void Import_M_quotes_a_step_named_from_a_table_with_a_space()
    {
        // A table name with a space has to appear as a #"..." step name. Here schema and table are
        // joined with an underscore, as in "dbo_Sales Orders".
        Assert.Contains("#\"dbo_Sales Orders\" = Source{[Schema=\"dbo\", Item=\"Sales Orders\"]}[Data]",
            ImportPartitionMBuilder.NamedSource("Warehouse", "dbo", "Sales Orders"));
        // For an OData feed, the step name is the entity name followed by "_table", and the row is
        // picked by Name rather than by Schema and Item.
        Assert.Contains("#\"Sales Orders_table\" = Source{[Name=\"Sales Orders\"]}[Data]",
            ImportPartitionMBuilder.ODataFeed("https://example.test/odata", "Sales Orders"));
    }

    [Fact]
    public void A_shared_access_signature_is_redacted()
    {
        var redacted = ConnectionStringRedactor.Redact("BlobEndpoint=https://a.blob.core.windows.net/;SharedAccessSignature=sv=2024&sig=abc");

        Assert.Contains("BlobEndpoint=https://a.blob.core.windows.net/", redacted);
        Assert.DoesNotContain("sig=abc", redacted);
    }

    [Fact]
    public void Credentials_saved_while_the_keyring_was_away_are_read_when_it_returns_with_its_older_key()
    {
        var appData = Path.Combine(_host.Root, "credentials");
        var keyring = new FileInstallKeyStore(Path.Combine(_host.Root, "keyring.key"));
        keyring.TryWrite(RandomNumberGenerator.GetBytes(32));
        new FileCredentialService(NullLogger<FileCredentialService>.Instance, appDataPathOverride: appData)
            .SaveCredential("Warehouse", "ana", "s3cret");

        var next = new FileCredentialService(NullLogger<FileCredentialService>.Instance, keyring: keyring, appDataPathOverride: appData);

        Assert.Equal(("ana", "s3cret"), next.GetCredential("Warehouse"));
    }
}
