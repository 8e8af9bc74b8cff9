// Stand-in for the Tabular Object Model (Microsoft.AnalysisServices), which is not served here: only the members AldaNo calls.
using System.Data.Common;

namespace Microsoft.AnalysisServices.Core
{
    /// <summary>A connection to an Analysis Services instance.</summary>
    public abstract class Server : IDisposable
    {
        /// <summary>The compatibility levels the instance accepts, comma-separated.</summary>
        public string SupportedCompatibilityLevels => "1200,1400,1500,1600,1700";

        /// <summary>The Data Source of the connection string; null while disconnected.</summary>
        protected string? DataSource { get; private set; }
        protected bool Connected => DataSource is not null;

        public void Connect(string connectionString)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            var dataSource = (builder.TryGetValue("Data Source", out var v) || builder.TryGetValue("DataSource", out v)) ? v as string : null;
            if (string.IsNullOrWhiteSpace(dataSource))
                throw new ConnectionException("The connection string names no Data Source.");
            DataSource = dataSource.Trim();
            OnConnected();
        }

        public void Disconnect()
        {
            DataSource = null;
            OnDisconnected();
        }

        public void Dispose() => Disconnect();

        protected abstract void OnConnected();
        protected abstract void OnDisconnected();
    }
}

namespace Microsoft.AnalysisServices.Tabular
{
    /// <summary>
    /// A stand-in for a tabular instance. It has no query engine: it keeps, per Data Source, the databases
    /// deployed to it earlier in this process, and a connection works on copies of them until they are saved.
    /// </summary>
    public class Server : Core.Server
    {
        private static readonly Dictionary<string, List<Database>> Deployed = new(StringComparer.OrdinalIgnoreCase);

        public Server() => Databases = new DatabaseCollection(this);

        public DatabaseCollection Databases { get; }
        public AccessToken AccessToken { get; set; }
        public Func<AccessToken, AccessToken>? OnAccessTokenExpired { get; set; }

        protected override void OnConnected()
        {
            Databases.Clear();
            lock (Deployed)
                foreach (var db in Deployed.GetValueOrDefault(DataSource!) ?? [])
                    Databases.Add(db.Copy());
        }

        protected override void OnDisconnected() => Databases.Clear();

        /// <summary>Stores a copy of <paramref name="database"/> as the deployed state.</summary>
        internal void Save(Database database)
        {
            if (!Connected) throw new ConnectionException("The server is not connected.");
            lock (Deployed)
            {
                var list = Deployed.TryGetValue(DataSource!, out var l) ? l : Deployed[DataSource!] = [];
                list.RemoveAll(d => d.ID == database.ID);
                list.Add(database.Copy());
            }
        }

        /// <summary>Removes <paramref name="database"/> from the deployed state and from this connection.</summary>
        internal void Drop(Database database)
        {
            if (!Connected) throw new ConnectionException("The server is not connected.");
            lock (Deployed) Deployed.GetValueOrDefault(DataSource!)?.RemoveAll(d => d.ID == database.ID);
            Databases.Remove(database);
        }
    }

    /// <summary>The databases of a server, looked up by name or ID.</summary>
    public sealed class DatabaseCollection : IEnumerable<Database>
    {
        private readonly Server server;
        private readonly List<Database> items = [];

        internal DatabaseCollection(Server server) => this.server = server;

        public Database this[string name] => FindByName(name) ?? throw new KeyNotFoundException($"No database named '{name}' on the server.");
        public Database? FindByName(string name) => items.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
        public bool ContainsName(string name) => FindByName(name) is not null;

        public void Add(Database database)
        {
            if (string.IsNullOrEmpty(database.ID)) database.ID = database.Name;
            database.Server = server;
            items.Add(database);
        }

        internal void Remove(Database database)
        {
            if (items.Remove(database)) database.Server = null;
        }

        internal void Clear()
        {
            foreach (var db in items) db.Server = null;
            items.Clear();
        }

        public IEnumerator<Database> GetEnumerator() => items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
