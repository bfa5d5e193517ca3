/*
 * Two severity levels, Error and Warning.
 */
namespace Quavetia.Shared
{
    public enum ErrorSeverity { Error, Warning }
}
