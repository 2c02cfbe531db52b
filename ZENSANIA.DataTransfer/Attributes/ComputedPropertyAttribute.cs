namespace ZENSANIA.DataTransfer.Attributes;

/// <summary>Marks a property that is not stored but computed from the named stored properties.</summary>
[AttributeUsage(AttributeTargets.Property)]
public class ComputedPropertyAttribute : Attribute
{
    public ComputedPropertyAttribute(params string[] sourceProperties)
    {
        SourceProperties = sourceProperties.ToList();
    }

    public List<string> SourceProperties { get; }
}
