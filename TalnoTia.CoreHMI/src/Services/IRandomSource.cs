/*
 * Hides random number generation behind a single method that returns a double.
 */
namespace TalnoTia.CoreHMI.Services;

public interface IRandomSource
{
    double NextCentered();
}
