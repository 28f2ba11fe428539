/*
 * Enumerates the node kinds, with NotPresent as 0 and Unknown as 5.
 */
namespace Dorvevik.Shared.UI
{
    public enum NodeType
    {
        NotPresent = 0,
        StingRay = 1,
        Manta = 2,
        Conga = 3,
        Hydro = 4,
        Unknown = 5,
    }
}
