using Microsoft.AnalysisServices.Tabular;
using AldaNo.Core.Models;
using AMO = Microsoft.AnalysisServices.Tabular;

namespace AldaNo.Core.Services;

/// <summary>
/// A model to analyze, with where it came from: the open working model (converted implicitly from
/// its <see cref="Database"/>) or a detached copy of a database deployed to an environment.
/// </summary>
public sealed class TabularModelHandler
{
    public TabularModelHandler(Database database, string source)
    {
        Database = database;
        Source = source;
    }

    public Database Database { get; }

    public Model? Model => Database.Model;

    /// <summary>"Working Model" or the environment's name.</summary>
    public string Source { get; }

    public static implicit operator TabularModelHandler?(Database? database) =>
        database == null ? null : new TabularModelHandler(database, "Working Model");

    /// <summary>
    /// Reads the environment's deployed database over XMLA with the signed-in Windows identity and
    /// returns a detached copy, so nothing stays connected to the server.
    /// </summary>
    public static async Task<TabularModelHandler> LoadFromTargetAsync(ResolvedEnvironment environment, string source)
    {
        var json = await Task.Run(() =>
        {
            var server = new Server();
            try
            {
                server.Connect($"DataSource={environment.WorkspaceUrl};");
                if (!server.Databases.ContainsName(environment.DatabaseName))
                    throw new InvalidOperationException($"Model '{environment.DatabaseName}' was not found on {environment.WorkspaceUrl}.");
                return AMO.JsonSerializer.SerializeDatabase(server.Databases[environment.DatabaseName],
                    new SerializeOptions { IgnoreInferredObjects = true });
            }
            finally
            {
                server.Disconnect();
            }
        });
        return new TabularModelHandler(
            AMO.JsonSerializer.DeserializeDatabase(json, compatibilityMode: Microsoft.AnalysisServices.CompatibilityMode.PowerBI),
            source);
    }
}
