using System;
using System.ComponentModel;
using System.Configuration;
using Microsoft.Win32;

namespace WinSnapper.Properties
{
    /// <summary>
    /// The user's settings. SettingsDialog reads and writes them by name and saves on every click,
    /// and each save registers or unregisters the program's start with Windows.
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

        protected override void OnSettingsSaving(object sender, CancelEventArgs e)
        {
            base.OnSettingsSaving(sender, e);

            using var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            if (AutoStartWithWindows)
                run.SetValue("WinSnapper", $"\"{Environment.ProcessPath}\"");
            else
                run.DeleteValue("WinSnapper", false);
        }
    }
}
