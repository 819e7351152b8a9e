/*
 * Names the two editor themes, light and dark.
 */
namespace PostSharp.VisualStudio.Package
{
    public enum Theme
    {
        Light,
        Dark
    }
}
