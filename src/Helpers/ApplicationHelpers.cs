/*
 * Wraps three application-level tasks: an update check through AutoUpdater.NET, reading the
 * version of the assembly that holds MainWindow, and posting a registered window message to every
 * top-level window so that an instance already running can bring itself forward.
 */
using System;
using AutoUpdaterDotNET;
using System.Reflection;
using System.Runtime.InteropServices;

namespace WinSnapper.Helpers;

public class ApplicationHelpers
{
    public static void CheckUpdate(Action<UpdateInfoEventArgs> func)
    {
        // The handler is attached before Start so that the result of this check reaches func.
        AutoUpdater.CheckForUpdateEvent += args =>
        {
            func(args);
        };
        AutoUpdater.Start("https://updates.example/releases/nupkg/updates.xml");
    }

    public static string GetCurrentVersion()
    {
        return Assembly.GetAssembly(typeof(MainWindow)).GetName().Version.ToString();
    }

    public static void SwitchToActiveInstance()
    {
        // HWND_BROADCAST sends the message to every top-level window, and PostMessage returns
        // without waiting for any of them to handle it.
        NativeMethods.PostMessage(
            (IntPtr)NativeMethods.HWND_BROADCAST,
            NativeMethods.WM_SHOWME,
            IntPtr.Zero,
            IntPtr.Zero);
    }

    internal class NativeMethods
    {
        public const int HWND_BROADCAST = 0xffff;
        /// <summary>
        /// RegisterWindowMessage returns the same number for the same string in every process, so a
        /// receiving instance can recognise this message.
        /// </summary>
        public static readonly int WM_SHOWME = RegisterWindowMessage("{07BF4118-802F-4350-A7F9-D8CDE65E46C9}");

        [DllImport("user32")]
        public static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);

        [DllImport("user32")]
        public static extern int RegisterWindowMessage(string message);
    }
}
