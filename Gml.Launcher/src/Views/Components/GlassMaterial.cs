/*
 * Glass material variants whose numbers are fixed, so reordering keeps them.
 */
namespace Gml.Launcher.Views.Components;

public enum GlassMaterial
{
    Light = 0,
    Dark = 1,
    Elevated = 2,
    Interactive = 3,
    Floating = 4
}
