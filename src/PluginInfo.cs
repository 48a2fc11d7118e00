/*
 * Constants passed to the BepInPlugin attribute on Plugin.
 */
namespace LanteRel
{
    internal class PluginInfo
    {
        public const string PLUGIN_GUID = "zalnora.lanterel";
        public const string PLUGIN_NAME = "LanteRelMod";
        public const string PLUGIN_VERSION = "2.3.0";
    }
}
