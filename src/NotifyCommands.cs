/*
 * Exposes an Exit command that shuts down the WPF application.
 */
using System.Windows;
using System.Windows.Input;

namespace WinSnapper;

public static class NotifyCommands
{
    public static ICommand Exit
    {
        get { return new RelayCommand(o => { Application.Current.Shutdown(); }); }
    }
}
