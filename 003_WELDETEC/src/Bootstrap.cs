/*
 * Starts the application after hooking up resource assembly resolution.
 */
using System;

internal static class Bootstrap
{
    [STAThread]
    private static void Main()
    {
        AssemblyResolver.RegisterResolver();
        WELDETEC.Soft32Updater.App.Main();
    }
}
