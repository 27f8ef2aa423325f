/*
 * Empty public class with no members, so it carries no data or behavior.
 */
namespace GalneRa.Configurations
{
    public class TabConfigurations
    {
    }
}
