// Stand-in for BepInEx.Configuration's ConfigFile: the plug-in's config file path (no entries are bound).
namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        public string ConfigFilePath { get; }

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
        }
    }
}
