// Stand-in for the Tabular Object Model (Microsoft.AnalysisServices), which is not served here: only the members AldaNo calls.
namespace Microsoft.AnalysisServices.Tabular;

/// <summary>A culture of the model: translations of object names and its linguistic schema.</summary>
public class Culture : NamedMetadataObject
{
    private LinguisticMetadata? linguisticMetadata;

    public Culture() => ObjectTranslations = new ObjectTranslationCollection(this);

    public ObjectTranslationCollection ObjectTranslations { get; }
    public LinguisticMetadata? LinguisticMetadata { get => linguisticMetadata; set => linguisticMetadata = Adopt(value); }
}

public sealed class CultureCollection : NamedMetadataObjectCollection<Culture>
{
    internal CultureCollection(MetadataObject owner) : base(owner) { }
}

/// <summary>The translation of one property of one object.</summary>
public class ObjectTranslation : MetadataObject
{
    public MetadataObject? Object { get; set; }
    public TranslatedProperty Property { get; set; }
    public string? Value { get; set; }
}

public sealed class ObjectTranslationCollection : MetadataObjectCollection<ObjectTranslation>
{
    internal ObjectTranslationCollection(MetadataObject owner) : base(owner) { }

    /// <summary>The translation of one property of an object, or null when there is none.</summary>
    public ObjectTranslation? this[MetadataObject obj, TranslatedProperty property] => this.FirstOrDefault(t => t.Object == obj && t.Property == property);

    /// <summary>Sets the translation of one property of an object; an empty value removes it.</summary>
    public void SetTranslation(MetadataObject obj, TranslatedProperty property, string? value)
    {
        var existing = this[obj, property];
        if (string.IsNullOrEmpty(value))
        {
            if (existing is not null) Remove(existing);
        }
        else if (existing is not null) existing.Value = value;
        else Add(new ObjectTranslation { Object = obj, Property = property, Value = value });
    }
}

/// <summary>The Q&amp;A linguistic schema of a culture, kept as JSON.</summary>
public class LinguisticMetadata : MetadataObject
{
    public ContentType ContentType { get; set; }
    public string? Content { get; set; }
}
