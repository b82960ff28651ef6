/*
 * Holds one shared StringResources instance, created once and reachable through a static,
 * read-only field.
 */
namespace CityLens.I18N
{
    public class AppResources
    {
        public static readonly StringResources LocalisedResources = new StringResources();
    }
}
