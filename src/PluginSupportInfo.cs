using System;
using System.Reflection;
using PaintDotNet;

namespace FractalTreeEffect
{
    /// <summary>
    /// What the host shows of the plug-in, named by its PluginSupportInfo attribute.
    /// </summary>
    public class PluginSupportInfo : IPluginSupportInfo
    {
        public string Author
        {
            get { return "MelraRio"; }
        }

        public string Copyright
        {
            get { return FractalTreeEffectPlugin.StaticCopyright; }
        }

        public string DisplayName
        {
            get { return FractalTreeEffectPlugin.StaticName; }
        }

        public Version Version
        {
            get { return Assembly.GetExecutingAssembly ().GetName ().Version; }
        }
    }
}
