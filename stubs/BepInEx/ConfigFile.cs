// Stand-in for BepInEx.Configuration's ConfigFile: no entries are bound; src imports the namespace.
namespace BepInEx.Configuration
{
    public class ConfigFile
    {
    }
}
