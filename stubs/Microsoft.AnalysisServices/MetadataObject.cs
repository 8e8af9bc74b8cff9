// Stand-in for the Tabular Object Model (Microsoft.AnalysisServices), which is not served here: only the members AldaNo calls.
using System.Collections;
using System.Reflection;

namespace Microsoft.AnalysisServices.Tabular;

/// <summary>An object of the model tree; <see cref="Parent"/> is set when it is added to a collection.</summary>
public abstract class MetadataObject
{
    internal MetadataObject? Parent { get; set; }

    /// <summary>Sets the parent of a child held in a single-valued property.</summary>
    internal T? Adopt<T>(T? child) where T : MetadataObject
    {
        if (child is not null) child.Parent = this;
        return child;
    }
}

/// <summary>A metadata object with a name, description, annotations and extended properties.</summary>
public abstract class NamedMetadataObject : MetadataObject
{
    protected NamedMetadataObject()
    {
        Annotations = new AnnotationCollection(this);
        ExtendedProperties = new ExtendedPropertyCollection(this);
    }

    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public AnnotationCollection Annotations { get; }
    public ExtendedPropertyCollection ExtendedProperties { get; }
}

/// <summary>Non-generic view of a child collection, used to copy a tree.</summary>
internal interface IMetadataCollection : IEnumerable
{
    void AddObject(MetadataObject item);
    void Clear();
}

/// <summary>An ordered collection of child objects; adding sets the child's parent.</summary>
public abstract class MetadataObjectCollection<T> : IMetadataCollection, IReadOnlyList<T> where T : MetadataObject
{
    private readonly List<T> items = new();

    protected MetadataObjectCollection(MetadataObject owner) => Owner = owner;

    internal MetadataObject Owner { get; }
    public int Count => items.Count;
    public T this[int index] => items[index];

    public void Add(T item)
    {
        item.Parent = Owner;
        items.Add(item);
    }

    public void Remove(T item)
    {
        if (items.Remove(item)) item.Parent = null;
    }

    public void Clear()
    {
        foreach (var item in items) item.Parent = null;
        items.Clear();
    }

    public bool Contains(T item) => items.Contains(item);
    public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    void IMetadataCollection.AddObject(MetadataObject item) => Add((T)item);
}

/// <summary>A collection of named objects, looked up by name ignoring case.</summary>
public abstract class NamedMetadataObjectCollection<T> : MetadataObjectCollection<T> where T : NamedMetadataObject
{
    protected NamedMetadataObjectCollection(MetadataObject parent) : base(parent) { }

    public T this[string name] => Find(name) ?? throw new KeyNotFoundException($"No object named '{name}' in the collection.");
    public T? Find(string name) => this.FirstOrDefault(o => string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase));
    public bool Contains(string name) => Find(name) is not null;
    public bool ContainsName(string name) => Find(name) is not null;

    public void Remove(string name)
    {
        if (Find(name) is { } item) Remove(item);
    }
}

/// <summary>A name/value pair kept on an object.</summary>
public class Annotation : NamedMetadataObject
{
    public string? Value { get; set; }
}

public sealed class AnnotationCollection : NamedMetadataObjectCollection<Annotation>
{
    internal AnnotationCollection(MetadataObject parent) : base(parent) { }
}

/// <summary>A named value of an object, kept as a string or as JSON text.</summary>
public abstract class ExtendedProperty : NamedMetadataObject { }

public class JsonExtendedProperty : ExtendedProperty
{
    public string? Value { get; set; }
}

public sealed class ExtendedPropertyCollection : NamedMetadataObjectCollection<ExtendedProperty>
{
    internal ExtendedPropertyCollection(MetadataObject parent) : base(parent) { }
}

/// <summary>A value that is not a metadata object but is copied with one.</summary>
internal interface IDeepCopy
{
    object Copy();
}

/// <summary>
/// Copies a tree: contained children (collections and child properties whose parent is the source) are
/// cloned; references to other objects are re-pointed to their copies once the whole tree is copied.
/// </summary>
internal static class TreeCopy
{
    public static void Copy(MetadataObject source, MetadataObject target)
    {
        var map = new Dictionary<MetadataObject, MetadataObject>(ReferenceEqualityComparer.Instance);
        var fixups = new List<Action>();
        CopyInto(source, target, map, fixups);
        foreach (var fixup in fixups) fixup();

        void CopyInto(MetadataObject src, MetadataObject dst, Dictionary<MetadataObject, MetadataObject> seen, List<Action> later)
        {
            seen[src] = dst;
            foreach (var p in src.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (p.GetIndexParameters().Length > 0) continue;
                var value = p.GetValue(src);
                if (value is IMetadataCollection items)
                {
                    var into = (IMetadataCollection)p.GetValue(dst)!;
                    into.Clear();
                    foreach (MetadataObject item in items)
                    {
                        var copy = (MetadataObject)Activator.CreateInstance(item.GetType())!;
                        into.AddObject(copy);
                        CopyInto(item, copy, seen, later);
                    }
                    continue;
                }
                if (p.SetMethod is not { IsPublic: true }) continue;
                if (value is MetadataObject child && child.Parent == src)
                {
                    var copy = (MetadataObject)Activator.CreateInstance(child.GetType())!;
                    p.SetValue(dst, copy);
                    CopyInto(child, copy, seen, later);
                }
                else if (value is MetadataObject referenced)
                    later.Add(() => p.SetValue(dst, seen.GetValueOrDefault(referenced, referenced)));
                else
                    p.SetValue(dst, value is IDeepCopy deep ? deep.Copy() : value);
            }
        }
    }
}
