using System.Configuration;

namespace WinSnapper.Properties
{
    /// <summary>
    /// The user's settings. SettingsDialog reads and writes them by name and saves on every click.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool AutoStartWithWindows
        {
            get => (bool)this[nameof(AutoStartWithWindows)];
            set => this[nameof(AutoStartWithWindows)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool MinimizeOnClose
        {
            get => (bool)this[nameof(MinimizeOnClose)];
            set => this[nameof(MinimizeOnClose)] = value;
        }
    }
}
