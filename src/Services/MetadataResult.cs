namespace SolriRen.Services;

/// <summary>The outcome of a metadata lookup: a value, or none when the lookup had nothing to go on.</summary>
public sealed class MetadataResult<T> where T : class
{
    public MetadataResult(T? value) => Value = value;

    public T? Value { get; }
    public bool IsSuccess => Value != null;
}
