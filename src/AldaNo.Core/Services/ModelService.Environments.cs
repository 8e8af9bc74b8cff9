/*
 * Builds a starting environment for a model that has none, using the model's TOM data sources and
 * a .smproj project file found next to the model file. CreateDefaultEnvironmentAsync registers the
 * environment, fills one connection entry per provider or structured data source, then calls
 * TryGetProjectFileInfo for working and deployment settings. Working settings can set the
 * model-level process workspace and deployed model name, and deployment settings become the
 * environment's publish target. Each step appends to a local diagnostic list, which the finally
 * block writes to the debug log whether creation succeeded or failed. Failures are logged as
 * warnings and not rethrown.
 */
using System.Collections.Concurrent;
using Microsoft.AnalysisServices.Tabular;
using Microsoft.Extensions.Logging;
using AldaNo.Core.Models;
using AldaNo.Core.Services.Interfaces;
using TmdlLevelDefinition = AldaNo.Core.Services.TmdlLevelDefinition;
using TmdlParser = AldaNo.Core.Services.TmdlParser;

namespace AldaNo.Core.Services;

public partial class ModelService : IModelService
{
    /// <summary>
    /// Creates a default environment for a model that has none, by extracting connection info
    /// from the model's data sources and project file settings.
    /// </summary>
    private async Task CreateDefaultEnvironmentAsync(OpenModelState model, string bimFilePath)
    {
        // Lines are collected here rather than logged one by one, so the whole run reaches the
        // debug log as a single entry in the finally block.
        var debugLog = new List<string>();
        debugLog.Add($"=== AUTO-CREATING DEFAULT ENVIRONMENT ===");
        debugLog.Add($"Time: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        debugLog.Add($"BIM File: {bimFilePath}");

        try
        {
            // The environment is registered under the fixed auto-created id first, and then
            // changed in place. The changes are only persisted by the UpdateEnvironment call near
            // the end of the try block, which an exception would skip.
            var env = _environmentService.AddEnvironment(model, "Default", EnvironmentService.AutoCreatedEnvironmentId);
            env.IconColor = "Blue";
            env.Description = "Default environment auto-created from model settings";
            debugLog.Add($"Created environment object");

            // Try to extract connection info from data sources
            if (model.TomModel?.Model?.DataSources != null)
            {
                // The null-conditional chain sends a model with no TOM model, no inner Model or no
                // DataSources collection to the "No data sources" branch.
                debugLog.Add($"\nProcessing {model.TomModel.Model.DataSources.Count} data sources:");

                // Only ProviderDataSource and StructuredDataSource produce entries. Any other data
                // source type gets just the header line in the log and no connection.
                foreach (var ds in model.TomModel.Model.DataSources)
                {
                    debugLog.Add($"\n--- Data source: {ds.Name} (Type: {ds.GetType().Name}) ---");

                    // Handle ProviderDataSource
                    if (ds is ProviderDataSource pds)
                    {
                        // A provider source keeps its raw connection string as its only property,
                        // and a null string is stored as "".
                        var connection = new DataSourceConnection
                        {
                            ConnectorType = "Provider",
                            Properties = new Dictionary<string, string>
                            {
                                ["ConnectionString"] = pds.ConnectionString ?? ""
                            }
                        };
                        // The indexer is used, so an entry already present under the same name is
                        // replaced, not duplicated.
                        env.DataSources[ds.Name] = connection;
                        // Only the length of the connection string is logged, not its content.
                        debugLog.Add($"Added Provider connection with ConnectionString length: {pds.ConnectionString?.Length ?? 0}");
                    }
                    // Handle StructuredDataSource (Power Query/M)
                    else if (ds is StructuredDataSource sds)
                    {
                        // "SqlServer" is the fallback connector type. It stays in place unless a
                        // non-SQL credential kind is found further down.
                        var connection = new DataSourceConnection
                        {
                            ConnectorType = "SqlServer"
                        };

                        // These locals carry what was found in the connection details into the
                        // credential parsing and the connector and auth decisions below.
                        string? protocol = null, server = null, database = null, authKind = null, kind = null;

                        // Parse ConnectionDetails
                        if (sds.ConnectionDetails != null)
                        {
                            try
                            {
                                // Serializing the TOM object to JSON and parsing it back lets the
                                // code look up properties by name. Each lookup tries the
                                // capitalized key first and the lowercase key second.
                                var detailsJson = System.Text.Json.JsonSerializer.Serialize(sds.ConnectionDetails);
                                // Never log the serialized credential payload (contains server, db, and potential secrets).
                                debugLog.Add($"ConnectionDetails JSON parsed ({detailsJson.Length} chars; content redacted — may contain secrets)");
                                var doc = System.Text.Json.JsonDocument.Parse(detailsJson);
                                var root = doc.RootElement;

                                // Check both "Protocol" and "protocol" (case-insensitive scenarios)
                                if (root.TryGetProperty("Protocol", out var proto) ||
                                    root.TryGetProperty("protocol", out proto))
                                {
                                    // GetString returns null for a JSON null, and that null is
                                    // stored as "". It would throw for a non-string value, which
                                    // the catch below turns into a log line.
                                    protocol = proto.GetString();
                                    connection.Properties["Protocol"] = protocol ?? "";
                                    debugLog.Add($"  Protocol = {protocol}");
                                }

                                // Check both "Address" and "address"
                                if (root.TryGetProperty("Address", out var addr) ||
                                    root.TryGetProperty("address", out addr))
                                {
                                    // TryGetProperty on Address throws if Address is not a JSON
                                    // object. The catch below turns that into a log line and keeps
                                    // any Protocol already stored.
                                    debugLog.Add($"  Found Address property (ValueKind: {addr.ValueKind})");

                                    // Check both "Server" and "server" inside Address
                                    if (addr.TryGetProperty("Server", out var srv) ||
                                        addr.TryGetProperty("server", out srv))
                                    {
                                        // A server found here takes precedence: the credential
                                        // path further down only fills Server when this left it
                                        // empty.
                                        server = srv.GetString();
                                        connection.Properties["Server"] = server ?? "";
                                        debugLog.Add($"  Address.Server = {server}");
                                    }

                                    // Check both "Database" and "database" inside Address
                                    if (addr.TryGetProperty("Database", out var db) ||
                                        addr.TryGetProperty("database", out db))
                                    {
                                        database = db.GetString();
                                        connection.Properties["Database"] = database ?? "";
                                        debugLog.Add($"  Address.Database = {database}");
                                    }
                                }
                                else
                                {
                                    debugLog.Add($"  No 'Address' or 'address' property found");
                                }
                            }
                            catch (Exception ex)
                            {
                                // A parse failure here is logged but does not stop the credential
                                // parsing or the creation of the environment.
                                debugLog.Add($"ERROR parsing ConnectionDetails: {ex.GetType().Name}: {ex.Message}");
                            }
                        }
                        else
                        {
                            debugLog.Add($"ConnectionDetails is NULL");
                        }

                        // Parse Credential (may have additional info)
                        if (sds.Credential != null)
                        {
                            try
                            {
                                // As with the connection details, the credential object goes
                                // through JSON so its fields can be read by name. Only its length
                                // is logged.
                                var credJson = System.Text.Json.JsonSerializer.Serialize(sds.Credential);
                                // Credentials are secrets — never write them to logs.
                                debugLog.Add($"Credential JSON parsed ({credJson.Length} chars; content redacted — never log credentials)");
                                var doc = System.Text.Json.JsonDocument.Parse(credJson);
                                var root = doc.RootElement;

                                // Get kind (e.g., "SQL", "OAuth2", "Windows")
                                if (root.TryGetProperty("AuthenticationKind", out var authKindProp))
                                {
                                    // The raw authentication kind is kept as a property, and it
                                    // also drives the AuthType mapping below.
                                    authKind = authKindProp.GetString();
                                    connection.Properties["AuthenticationKind"] = authKind ?? "";
                                    debugLog.Add($"  AuthenticationKind = {authKind}");
                                }

                                // Unlike the other lookups, "kind" and "path" are only tried in
                                // lowercase.
                                if (root.TryGetProperty("kind", out var kindProp))
                                {
                                    kind = kindProp.GetString();
                                    debugLog.Add($"  kind = {kind}");
                                }

                                // Get path - usually "Server;Database"
                                if (root.TryGetProperty("path", out var pathProp))
                                {
                                    var path = pathProp.GetString();
                                    debugLog.Add($"  path = {path}");

                                    if (!string.IsNullOrEmpty(path))
                                    {
                                        // Example: path "srv1;SalesDb" splits into ["srv1",
                                        // "SalesDb"], giving Server "srv1" and Database "SalesDb".
                                        // A path with no semicolon yields only a server.
                                        var parts = path.Split(';');
                                        debugLog.Add($"  Split path into {parts.Length} parts");
                                        // The path only fills values the connection details did
                                        // not already provide, so Address.Server and
                                        // Address.Database take precedence.
                                        if (parts.Length >= 1 && string.IsNullOrEmpty(server))
                                        {
                                            server = parts[0];
                                            connection.Properties["Server"] = server;
                                            debugLog.Add($"  Server from path: {server}");
                                        }
                                        if (parts.Length >= 2 && string.IsNullOrEmpty(database))
                                        {
                                            database = parts[1];
                                            connection.Properties["Database"] = database;
                                            debugLog.Add($"  Database from path: {database}");
                                        }
                                    }
                                }
                                else
                                {
                                    debugLog.Add($"  No 'path' property in credential");
                                }
                            }
                            catch (Exception ex)
                            {
                                // As with the details, a credential parse failure leaves whatever
                                // was already collected and moves on.
                                debugLog.Add($"ERROR parsing Credential: {ex.GetType().Name}: {ex.Message}");
                            }
                        }
                        else
                        {
                            debugLog.Add($"Credential is NULL");
                        }

                        // Determine connector type based on what we found
                        if (kind == "SQL" || protocol == "tds")
                        {
                            // Either signal selects "SqlServer". For example, kind "SQL" with any
                            // protocol, or no kind with protocol "tds".
                            connection.ConnectorType = "SqlServer";
                        }
                        else if (!string.IsNullOrEmpty(kind))
                        {
                            // Any other non-empty kind is used verbatim as the connector type. For
                            // example, kind "Web" gives ConnectorType "Web". With no kind and no
                            // tds protocol, the "SqlServer" default stays.
                            connection.ConnectorType = kind;
                        }

                        // Set authentication type
                        if (authKind == "OAuth2")
                        {
                            // "OAuth2" is the only authentication kind that is renamed. Any other
                            // non-empty kind, such as "Windows", is copied as is, and an empty
                            // kind adds no AuthType entry.
                            connection.Properties["AuthType"] = "Entra ID MFA";
                            debugLog.Add($"  Set AuthType = Entra ID MFA (from OAuth2)");
                        }
                        else if (!string.IsNullOrEmpty(authKind))
                        {
                            connection.Properties["AuthType"] = authKind;
                            debugLog.Add($"  Set AuthType = {authKind}");
                        }

                        debugLog.Add($"\n>>> FINAL RESULT for {ds.Name}:");
                        debugLog.Add($"    ConnectorType = {connection.ConnectorType}");
                        debugLog.Add($"    Server = {connection.Properties.GetValueOrDefault("Server", "NOT SET")}");
                        debugLog.Add($"    Database = {connection.Properties.GetValueOrDefault("Database", "NOT SET")}");
                        debugLog.Add($"    Authentication = {connection.Properties.GetValueOrDefault("Authentication", "NOT SET")}");

                        // The structured connection is stored only after all parsing, so it
                        // carries every property that was found, even if one of the parse blocks
                        // failed.
                        env.DataSources[ds.Name] = connection;
                    }
                }
            }
            else
            {
                debugLog.Add($"\nNo data sources found in model");
            }

            // Look for .smproj file to extract server/database info
            var projectInfo = TryGetProjectFileInfo(bimFilePath, debugLog);
            // TryGetProjectFileInfo returns null both when no .smproj exists and when reading it
            // failed, so both cases reach the "No project file" branch.
            if (projectInfo != null)
            {
                debugLog.Add($"\n\nProject file info found:");
                debugLog.Add($"  Working Server: {projectInfo.WorkingServerUrl ?? "NULL"}");
                debugLog.Add($"  Working Database: {projectInfo.WorkingDatabaseName ?? "NULL"}");
                debugLog.Add($"  Deployment Server: {projectInfo.DeploymentServerUrl ?? "NULL"}");
                debugLog.Add($"  Deployment Database: {projectInfo.DeploymentDatabaseName ?? "NULL"}");

                // If we have deployment server info but empty working server, use sensible defaults
                var effectiveWorkingServer = projectInfo.WorkingServerUrl;
                // These effective values may be replaced by defaults below, while the raw project
                // values stay unchanged in projectInfo.
                var effectiveWorkingDatabase = projectInfo.WorkingDatabaseName;

                if (string.IsNullOrEmpty(effectiveWorkingServer) &&
                    !string.IsNullOrEmpty(projectInfo.DeploymentServerUrl) &&
                    !projectInfo.DeploymentServerUrl.Contains("powerbi://"))
                {
                    // Default to localhost for SSAS
                    effectiveWorkingServer = "localhost";
                    debugLog.Add($"  No working server specified, defaulting to 'localhost' for SSAS");

                    // Use the model name as the database name if not specified
                    if (string.IsNullOrEmpty(effectiveWorkingDatabase))
                    {
                        effectiveWorkingDatabase = model.DisplayName;
                        debugLog.Add($"  No working database specified, defaulting to model name '{effectiveWorkingDatabase}'");
                    }
                }

                // Model-level ProcessWorkspace
                // Only set if there's a working database name to avoid empty placeholders
                if (model.ProcessWorkspace == null &&
                    !string.IsNullOrEmpty(effectiveWorkingServer) &&
                    !string.IsNullOrEmpty(effectiveWorkingDatabase))
                {
                    var workspaceType = effectiveWorkingServer.Contains("powerbi://")
                        ? WorkspaceType.FabricWorkspace
                        : WorkspaceType.SSAS;
                    var authType = effectiveWorkingServer.Contains("powerbi://")
                        ? ProcessWorkspaceAuthType.EntraIdMfa
                        : ProcessWorkspaceAuthType.Windows;

                    model.ProcessWorkspace = new ProcessWorkspaceConfig
                    {
                        Id = Guid.NewGuid(),
                        Name = "Default Process Workspace",
                        ServerUrl = effectiveWorkingServer,
                        WorkspaceType = workspaceType,
                        AuthType = authType
                    };
                    // The deployed model name is set in the same step as the workspace, so the two
                    // always come from the same project settings.
                    model.DeployedModelName = effectiveWorkingDatabase;
                    debugLog.Add($"  Created ProcessWorkspace (model-level): Server={effectiveWorkingServer}, Database={effectiveWorkingDatabase}, Type={workspaceType}, Auth={authType}");
                }
                else if (!string.IsNullOrEmpty(projectInfo.WorkingDatabaseName))
                {
                    debugLog.Add($"  Have working database ({projectInfo.WorkingDatabaseName}) but no server URL");
                }

                // Create PublishTarget from the deployment settings
                if (!string.IsNullOrEmpty(projectInfo.DeploymentServerUrl) &&
                    !string.IsNullOrEmpty(projectInfo.DeploymentDatabaseName))
                {
                    var workspaceType = projectInfo.DeploymentServerUrl.Contains("powerbi://")
                        ? WorkspaceType.FabricWorkspace
                        : WorkspaceType.SSAS;
                    var authType = projectInfo.DeploymentServerUrl.Contains("powerbi://")
                        ? ProcessWorkspaceAuthType.EntraIdMfa
                        : ProcessWorkspaceAuthType.Windows;

                    // The publish target belongs to the environment, while the process workspace
                    // set above belongs to the model. It is only created when both the deployment
                    // server and the deployment database are non-empty.
                    env.PublishTarget = new PublishTargetConfig
                    {
                        Id = Guid.NewGuid(),
                        Name = "Default Publish Target",
                        ServerUrl = projectInfo.DeploymentServerUrl,
                        TargetDatabaseName = projectInfo.DeploymentDatabaseName,
                        WorkspaceType = workspaceType,
                        AuthType = authType
                    };
                    debugLog.Add($"  Created PublishTarget: Type={workspaceType}, Auth={authType}");
                }
            }
            else
            {
                debugLog.Add($"\n\nNo project file (.smproj) found");
            }

            // Persists the in-place changes to env: data sources, description, icon and publish
            // target.
            _environmentService.UpdateEnvironment(model, env);

            debugLog.Add($"\n=== SUCCESSFULLY CREATED ENVIRONMENT with {env.DataSources.Count} data source(s) ===");
        }
        catch (Exception ex)
        {
            debugLog.Add($"\n\n!!! EXCEPTION !!!");
            debugLog.Add($"Type: {ex.GetType().FullName}");
            debugLog.Add($"Message: {ex.Message}");
            debugLog.Add($"Stack Trace:\n{ex.StackTrace}");

            // The exception is only logged, so a model still opens even if its default environment
            // could not be fully built.
            _logger.LogWarning(ex, "Failed to create default environment for {Path}", bimFilePath);
        }
        finally
        {
            // The null-conditional call skips output when no debug log is configured, and runs
            // after both success and failure.
            _debugLog?.Log("ModelService", "Environment creation diagnostics", string.Join("\n", debugLog), LogLevel.Debug);
        }
    }

    /// <summary>
    /// Attempts to find and parse a .smproj file in the model folder to extract
    /// working and deployment server/database information.
    /// </summary>
    private ProjectFileInfo? TryGetProjectFileInfo(string bimFilePath, List<string> debugLog)
    {
        try
        {
            // Path.GetDirectoryName returns null for a root path or null input, and this method
            // then reports no project info.
            var folder = Path.GetDirectoryName(bimFilePath);
            if (folder == null)
                return null;

            // Look for .smproj files
            var smprojFiles = Directory.GetFiles(folder, "*.smproj", SearchOption.TopDirectoryOnly);
            // Only the model's own folder is searched, not its subfolders.
            if (smprojFiles.Length == 0)
            {
                debugLog.Add("No .smproj file found in directory");
                return null;
            }

            // When several .smproj files exist, the first one returned by Directory.GetFiles is
            // used.
            var smprojPath = smprojFiles[0];
            debugLog.Add($"Parsing project file: {smprojPath}");

            // Parse the XML
            var xmlDoc = System.Xml.Linq.XDocument.Load(smprojPath);
            // Taking the root's default namespace lets the element lookups below match project
            // files that declare an XML namespace. Files without one fall back to the empty
            // namespace.
            var ns = xmlDoc.Root?.GetDefaultNamespace() ?? System.Xml.Linq.XNamespace.None;

            var result = new ProjectFileInfo();

            // Find all PropertyGroup elements and log what we find
            var allPropertyGroups = xmlDoc.Root?.Elements(ns + "PropertyGroup").ToList();
            debugLog.Add($"Found {allPropertyGroups?.Count ?? 0} PropertyGroup elements");

            if (allPropertyGroups != null)
            {
                // This loop only logs each group's condition and server, and does not affect the
                // result.
                foreach (var pg in allPropertyGroups)
                {
                    var condition = pg.Attribute("Condition")?.Value ?? "[no condition]";
                    var server = pg.Element(ns + "DeploymentServerName")?.Value ?? "[no server]";
                    debugLog.Add($"  PropertyGroup: Condition='{condition}', Server='{server}'");
                }
            }

            // Look for working server config - either simple string match or PropertyGroup with Server and no condition
            // Common patterns:
            // 1. Condition='$(Configuration)' == ''
            // 2. Condition=''  (empty attribute)
            // 3. No Condition attribute at all
            var workingGroup = xmlDoc.Root?
                .Elements(ns + "PropertyGroup")
                .Where(pg =>
                {
                    // Condition values are trimmed, so a whitespace-only Condition counts as empty
                    // and the group qualifies as a working group.
                    var condition = pg.Attribute("Condition")?.Value?.Trim() ?? "";
                    // No condition, empty condition, or explicitly checks for empty configuration
                    return string.IsNullOrEmpty(condition) ||
                           condition.Contains("'$(Configuration)' == ''");
                })
                .OrderByDescending(pg => (pg.Attribute("Condition")?.Value?.Trim() ?? "").Contains("'$(Configuration)' == ''") ? 1 : 0)
                .FirstOrDefault();

            if (workingGroup != null)
            {
                // A missing DeploymentServerName or DeploymentServerDatabase element leaves the
                // matching property null.
                result.WorkingServerUrl = workingGroup.Element(ns + "DeploymentServerName")?.Value;
                result.WorkingDatabaseName = workingGroup.Element(ns + "DeploymentServerDatabase")?.Value;
                debugLog.Add($"Found working server: {result.WorkingServerUrl}, {result.WorkingDatabaseName}");
            }
            else
            {
                debugLog.Add("No working server PropertyGroup found");
            }

            // Look for deployment server config
            // Conditions can vary: '$(Configuration)' == 'Deployment', '$(Configuration)' == 'Deploy', etc.
            var deployGroup = xmlDoc.Root?
                .Elements(ns + "PropertyGroup")
                .FirstOrDefault(pg =>
                {
                    // A group with no Condition attribute can never be the deployment group.
                    if (pg.Attribute("Condition") == null) return false;
                    // Trimming makes whitespace-only conditions count as empty, so they are
                    // excluded here too. That keeps the working and deployment selections from
                    // ever picking the same group.
                    var condition = pg.Attribute("Condition")?.Value?.Trim() ?? "";
                    return !string.IsNullOrEmpty(condition) &&
                           !condition.Contains("'$(Configuration)' == ''");
                });

            // FirstOrDefault takes the first conditioned group in document order. Any
            // configuration name other than the empty one, such as 'Deploy' or 'Release', can
            // match.
            if (deployGroup != null)
            {
                result.DeploymentServerUrl = deployGroup.Element(ns + "DeploymentServerName")?.Value;
                result.DeploymentDatabaseName = deployGroup.Element(ns + "DeploymentServerDatabase")?.Value;
                debugLog.Add($"Found deployment server: {result.DeploymentServerUrl}, {result.DeploymentDatabaseName}");
            }
            else
            {
                debugLog.Add("No deployment server PropertyGroup found");
            }

            // The result may be partly filled, with working values, deployment values, both or
            // neither depending on which groups were found.
            return result;
        }
        catch (Exception ex)
        {
            // File access and XML parse errors end here. The caller then gets null, exactly as
            // when no project file exists.
            _logger.LogWarning(ex, "Failed to parse project file for {Path}", bimFilePath);
            return null;
        }
    }

    /// <summary>
    /// Holds project file settings.
    /// </summary>
    private class ProjectFileInfo
    {
        /// <summary>
        /// The working pair comes from the group that has no condition or tests for an empty
        /// configuration. Each value is null when its element is missing.
        /// </summary>
        public string? WorkingServerUrl { get; set; }
        public string? WorkingDatabaseName { get; set; }
        /// <summary>
        /// The deployment pair comes from the first group with any other non-empty condition.
        /// </summary>
        public string? DeploymentServerUrl { get; set; }
        public string? DeploymentDatabaseName { get; set; }
    }
}
