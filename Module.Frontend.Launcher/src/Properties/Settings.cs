using System.Configuration;

namespace Module.Frontend.Launcher.Properties
{
    /// <summary>
    /// The launcher window's placement, kept per user between runs.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool FullScreen
        {
            get => (bool)this[nameof(FullScreen)];
            set => this[nameof(FullScreen)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool Maximized
        {
            get => (bool)this[nameof(Maximized)];
            set => this[nameof(Maximized)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("0")]
        public double Left
        {
            get => (double)this[nameof(Left)];
            set => this[nameof(Left)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("0")]
        public double Top
        {
            get => (double)this[nameof(Top)];
            set => this[nameof(Top)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("1280")]
        public double Width
        {
            get => (double)this[nameof(Width)];
            set => this[nameof(Width)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("720")]
        public double Height
        {
            get => (double)this[nameof(Height)];
            set => this[nameof(Height)] = value;
        }
    }
}
