// Stand-in for the Tabular Object Model (Microsoft.AnalysisServices), which is not served here: only the members AldaNo calls.
namespace Microsoft.AnalysisServices.Tabular;

/// <summary>A tabular database: a name, a compatibility level and one model.</summary>
public class Database : IDisposable
{
    private Model? model;

    public string Name { get; set; } = "";
    public string ID { get; set; } = "";
    public string? Description { get; set; }
    public int CompatibilityLevel { get; set; }
    public CompatibilityMode CompatibilityMode { get; set; }
    public DateTime LastUpdate { get; set; }
    internal Server? Server { get; set; }

    public Model Model
    {
        get => model!;
        set { model = value; if (value is not null) value.Database = this; }
    }

    /// <summary>Sends the database to its server, which keeps it as deployed.</summary>
    public void Update(UpdateOptions options = UpdateOptions.Default)
    {
        if (Server is null) throw new InvalidOperationException($"Database '{Name}' is not on a server.");
        LastUpdate = DateTime.Now;
        Server.Save(this);
    }

    /// <summary>Deletes the database from its server.</summary>
    public void Drop()
    {
        if (Server is null) throw new InvalidOperationException($"Database '{Name}' is not on a server.");
        Server.Drop(this);
    }

    internal Database Copy()
    {
        var copy = new Database { Name = Name, ID = ID, Description = Description, CompatibilityLevel = CompatibilityLevel, CompatibilityMode = CompatibilityMode, LastUpdate = LastUpdate, Model = new Model() };
        if (model is not null) model.CopyTo(copy.Model);
        return copy;
    }

    public void Dispose() { }
}

/// <summary>The model of a database: its tables, relationships, sources, roles, perspectives and cultures.</summary>
public class Model : NamedMetadataObject
{
    public Model()
    {
        Tables = new TableCollection(this);
        Relationships = new RelationshipCollection(this);
        DataSources = new DataSourceCollection(this);
        Expressions = new NamedExpressionCollection(this);
        Functions = new FunctionCollection(this);
        Roles = new ModelRoleCollection(this);
        Perspectives = new PerspectiveCollection(this);
        Cultures = new CultureCollection(this);
    }

    public Database? Database { get; internal set; }
    public string? Culture { get; set; }
    public ModeType DefaultMode { get; set; } = ModeType.Import;
    public TableCollection Tables { get; }
    public RelationshipCollection Relationships { get; }
    public DataSourceCollection DataSources { get; }
    public NamedExpressionCollection Expressions { get; }
    public FunctionCollection Functions { get; }
    public ModelRoleCollection Roles { get; }
    public PerspectiveCollection Perspectives { get; }
    public CultureCollection Cultures { get; }

    /// <summary>Replaces the content of <paramref name="target"/> with a copy of this model.</summary>
    public void CopyTo(Model target) => TreeCopy.Copy(this, target);

    /// <summary>Sends the model's changes to the server its database is on.</summary>
    public void SaveChanges()
    {
        if (Database?.Server is null) throw new InvalidOperationException("The model is not connected to a server.");
        Database.Update();
    }

    /// <summary>
    /// Asks for the model to be refreshed with the next <see cref="SaveChanges"/>. The stand-in server holds
    /// no data, so the refresh has nothing to load and completes with the save.
    /// </summary>
    public void RequestRefresh(RefreshType type) { }
}
