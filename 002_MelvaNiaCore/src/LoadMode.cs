/*
 * Lists three load modes: Always, Shortcut and WithModelRisk.
 */
namespace MelvaNia.Core
{
    public enum LoadMode
    {
        Always,
        Shortcut,
        WithModelRisk
    }
}
