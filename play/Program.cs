// The start: builds the scene, then reads typed commands (one a line) and shows the log lines each
// caused and the screen after it.
using System;
using System.Globalization;
using UnityStandIn;

namespace Play
{
    public static class Program
    {
        private const string Help =
            "commands: screen | click NAME | type NAME TEXT | toggle NAME on|off | choose NAME INDEX | " +
            "slide NAME VALUE | wait SECONDS | tap X Y | link NAME INDEX | help | quit";

        public static int Main(string[] args)
        {
            var options = new PlayOptions();
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--content": options.ContentPath = args[++i]; break;
                    case "--data": options.DataFolder = args[++i]; break;
                    case "--player-accounts": options.PlayerAccounts = true; break;
                    default:
                        Console.Error.WriteLine($"unknown option {args[i]}; options: --content FILE, --data DIR, --player-accounts");
                        return 2;
                }
            }

            SceneBuilder.Build(options);
            Console.WriteLine(Help);
            Show();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0) continue;
                Console.WriteLine("> " + line);
                if (line == "quit") break;
                if (!Run(line)) Console.WriteLine("  ! " + Help);
                Show();
            }
            return 0;
        }

        private static void Show()
        {
            Console.WriteLine($"--- screen (t={StandInDriver.Time:0.0}s) ---");
            Console.Write(StandInDriver.Screen());
            Console.WriteLine("---");
        }

        /// <summary>Runs one command; false when it is not understood.</summary>
        private static bool Run(string line)
        {
            int space = line.IndexOf(' ');
            string verb = space < 0 ? line : line.Substring(0, space);
            string rest = space < 0 ? string.Empty : line.Substring(space + 1).Trim();
            string head = rest, tail = string.Empty;
            int last = rest.LastIndexOf(' ');
            if (last > 0)
            {
                head = rest.Substring(0, last).Trim();
                tail = rest.Substring(last + 1);
            }

            switch (verb)
            {
                case "screen":
                    return true;
                case "help":
                    Console.WriteLine(Help);
                    return true;
                case "click" when rest.Length > 0:
                    StandInDriver.Click(rest);
                    return true;
                case "type" when space > 0:
                    int split = rest.IndexOf(' ');
                    StandInDriver.Type(split < 0 ? rest : rest.Substring(0, split), split < 0 ? string.Empty : rest.Substring(split + 1));
                    return true;
                case "toggle" when tail == "on" || tail == "off":
                    StandInDriver.SetToggle(head, tail == "on");
                    return true;
                case "choose" when int.TryParse(tail, out int option):
                    StandInDriver.Choose(head, option);
                    return true;
                case "slide" when float.TryParse(tail, NumberStyles.Float, CultureInfo.InvariantCulture, out float value):
                    StandInDriver.Slide(head, value);
                    return true;
                case "wait" when float.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds):
                    StandInDriver.Wait(seconds);
                    return true;
                case "tap" when float.TryParse(head, NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                                && float.TryParse(tail, NumberStyles.Float, CultureInfo.InvariantCulture, out float y):
                    StandInDriver.Tap(x, y);
                    return true;
                case "link" when int.TryParse(tail, out int character):
                    StandInDriver.ClickText(head, character);
                    return true;
                default:
                    return false;
            }
        }
    }
}
