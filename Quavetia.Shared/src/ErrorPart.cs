/*
 * Values that mark which part an error concerns: Name, Value or All.
 */
namespace Quavetia.Shared
{
    public enum ErrorPart { Name, Value, All }
}
