using TalnoTia.Contracts;

namespace TalnoTia.CoreHMI.Services;

/// <summary>
/// The stored cycle library.
/// </summary>
public interface ICycleLibrary
{
    /// <summary>
    /// Callers receive a read-only list and change the library only through a whole replace.
    /// </summary>
    IReadOnlyList<CycleDefinition> GetAll();

    /// <summary>
    /// Replaces the library as a whole.
    /// </summary>
    void Replace(IReadOnlyList<CycleDefinition> cycles);
}
