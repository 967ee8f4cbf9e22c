// The start: dotnet run --project example -- CONFIGDIR [MOD...]
using System;
using System.Linq;
using UnityEngine;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0 || args.Skip(1).Any(mod => !Loader.Mods.ContainsKey(mod)))
            {
                System.Console.Error.WriteLine("usage: example CONFIGDIR [" + string.Join("] [", Loader.Mods.Keys) + "]");
                return 2;
            }
            Loader.Start(args[0], args.Skip(1));
            FrameLoop.Step(0.02f);
            Loader.MainMenu();
            // The host polls for the main menu twice a second, then waits one more second.
            for (int i = 0; i < 150; i++)
            {
                FrameLoop.Step(0.02f);
            }
            foreach (var popup in UnifiedPopup.instance.m_shown)
            {
                System.Console.WriteLine("Popup: " + popup.Header + "\n" + popup.Text);
            }
            Loader.Stop();
            return 0;
        }
    }
}
