/*
 * Pairs a skin's display name with the relative path of its XAML file.
 */
namespace Dorvevik.OptionsModule
{
    public class SkinsModel
    {
        public string Name { get; set; }

        public string Path { get; set; }
    }
}
