namespace GoldBox.Data.Module;

/// <summary>Source-attributed data a rules library reads through its host.</summary>
public interface IRulesDocument
{
    string Profile { get; }
    /// <summary>
    /// The origin this document's data is attributed to.
    /// </summary>
    SourceRef Source { get; }
}
