// Stand-in for part of Paint.NET's plugin API (the host program is not here): the effect base class
// and the calls the host makes into it, the services it hands in, and the plug-in's support info.
using System;
using System.Collections.Generic;
using System.Drawing;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;

namespace PaintDotNet
{
    public interface IPluginSupportInfo
    {
        string Author { get; }
        string Copyright { get; }
        string DisplayName { get; }
        Version Version { get; }
    }

    /// <summary>
    /// Names the class, implementing IPluginSupportInfo, that the host asks about the plug-in.
    /// </summary>
    [AttributeUsage (AttributeTargets.Class)]
    public class PluginSupportInfoAttribute : Attribute
    {
        public PluginSupportInfoAttribute (Type pluginSupportInfoProvider)
        {
            PluginSupportInfoProvider = pluginSupportInfoProvider;
        }

        public Type PluginSupportInfoProvider { get; }

        public string DisplayName { get; set; }
    }

    public static class ServiceProviderExtensions
    {
        public static T GetService<T> (this IServiceProvider services)
        {
            return (T) services.GetService (typeof(T));
        }
    }
}

namespace PaintDotNet.AppModel
{
    /// <summary>
    /// Handed in by the host: the palette of its colours window.
    /// </summary>
    public interface IPalettesService
    {
        IReadOnlyList<ColorBgra> CurrentPalette { get; }
    }
}

namespace PaintDotNet.Effects
{
    [Flags]
    public enum EffectFlags
    {
        None = 0,
        Configurable = 1
    }

    public static class SubmenuNames
    {
        public const string Render = "Render";
    }

    public class EffectEnvironmentParameters
    {
        public ColorBgra PrimaryColor { get; set; }
    }

    public class PropertyBasedEffectConfigToken
    {
        private readonly PropertyCollection properties;

        public PropertyBasedEffectConfigToken (PropertyCollection properties)
        {
            this.properties = properties;
        }

        public T GetProperty<T> (object propertyName) where T : Property
        {
            return (T) properties[propertyName];
        }
    }

    /// <summary>
    /// An effect whose settings are a property collection. The host sets EnvironmentParameters
    /// and Services, then calls the public methods below, each of which ends in an override.
    /// </summary>
    public abstract class PropertyBasedEffect
    {
        /// <summary>
        /// The options argument is ignored in this stub, so no effect flags are kept, unlike
        /// Paint.NET, whose effect base class keeps them for the host, which uses Configurable to
        /// decide whether the effect has a settings dialog.
        /// </summary>
        protected PropertyBasedEffect (string name, Image image, string subMenuName, EffectFlags options)
        {
            Name = name;
            Image = image;
            SubMenuName = subMenuName;
        }

        public string Name { get; }

        public Image Image { get; }

        public string SubMenuName { get; }

        public EffectEnvironmentParameters EnvironmentParameters { get; set; } = new EffectEnvironmentParameters ();

        public IServiceProvider Services { get; set; }

        public bool IsCancelRequested { get; set; }

        protected RenderArgs DstArgs { get; private set; }

        protected RenderArgs SrcArgs { get; private set; }

        public PropertyCollection CreatePropertyCollection ()
        {
            return OnCreatePropertyCollection ();
        }

        public ControlInfo CreateConfigUI (PropertyCollection props)
        {
            return OnCreateConfigUI (props);
        }

        public PropertyCollection CreateConfigUIWindowProperties ()
        {
            var props = new PropertyCollection (new[] {
                new Property (ControlInfoPropertyNames.WindowTitle, Name),
                new Property (ControlInfoPropertyNames.WindowHelpContentType, WindowHelpContentType.None),
                new Property (ControlInfoPropertyNames.WindowHelpContent, string.Empty)
            }, new PropertyCollectionRule[0]);
            OnCustomizeConfigUIWindowProperties (props);
            return props;
        }

        public void SetRenderInfo (PropertyBasedEffectConfigToken token, RenderArgs dstArgs, RenderArgs srcArgs)
        {
            DstArgs = dstArgs;
            SrcArgs = srcArgs;
            OnSetRenderInfo (token, dstArgs, srcArgs);
        }

        public void Render (Rectangle[] rois, int startIndex, int length)
        {
            OnRender (rois, startIndex, length);
        }

        protected static ControlInfo CreateDefaultConfigUI (PropertyCollection props)
        {
            return new ControlInfo (props);
        }

        protected abstract PropertyCollection OnCreatePropertyCollection ();

        protected virtual ControlInfo OnCreateConfigUI (PropertyCollection props)
        {
            return CreateDefaultConfigUI (props);
        }

        protected virtual void OnCustomizeConfigUIWindowProperties (PropertyCollection props)
        {
        }

        protected virtual void OnSetRenderInfo (PropertyBasedEffectConfigToken newToken, RenderArgs dstArgs,
            RenderArgs srcArgs)
        {
        }

        protected abstract void OnRender (Rectangle[] rois, int startIndex, int length);
    }
}
