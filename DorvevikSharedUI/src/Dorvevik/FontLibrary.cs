/*
 * Public flag set to true by the static constructor before first access.
 */
namespace Dorvevik
{
    public static class FontLibrary
    {
        public static bool IsLoaded;

        static FontLibrary()
        {
            IsLoaded = true;
        }
    }
}
