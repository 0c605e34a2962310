// The example that plays the game's plug-in host for pdComp: its typed commands. Each one does
// what the game, the police mod or an add-on would do; an add-on's types are touched only inside
// the separate method that fires its event, and only once pdComp has loaded that add-on.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using LSPD_First_Response.Mod.API;
using Rage;
using RageHost = Rage.Host;

namespace GameHost
{
    internal static class Commands
    {
        /// <summary>How far ahead of the patrol car a vehicle passing the ALPR is placed (m).</summary>
        private const float AlprDistanceAhead = 12f;

        /// <summary>How long the passing vehicle stays in view (ms): longer than the ALPR's default scan interval.</summary>
        private const int AlprPassMs = 1500;

        private static LHandle _callout;
        private static string _calloutName;

        /// <summary>Runs one command line; false when the host is to stop.</summary>
        internal static bool Run(string line)
        {
            string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            string command = words[0].ToLowerInvariant();
            string rest = line.Substring(words[0].Length).Trim();
            Ped player = Game.LocalPlayer.Character;

            switch (command)
            {
                case "duty":
                    bool on = Arg(words, 1) == "on";
                    if (!on && Arg(words, 1) != "off") throw new ArgumentException("duty on|off");
                    Program.RunOnFiber("duty", () => LspdfrHost.SetOnDuty(on));
                    return true;

                case "ped":
                    Ped ped = RageHost.AddPed(Arg(words, 1), Arg(words, 2));
                    if (words.Skip(3).Contains("wanted", StringComparer.OrdinalIgnoreCase))
                        LspdfrHost.SetPersonaForPed(ped, LspdfrHost.CreatePersona(ped.Forename, ped.Surname, wanted: true));
                    return true;

                case "vehicle":
                    var flags = words.Skip(3).Select(w => w.ToLowerInvariant()).ToArray();
                    string make = words.Skip(3).FirstOrDefault(w => w.StartsWith("make=", StringComparison.OrdinalIgnoreCase))?.Substring(5);
                    RageHost.AddVehicle(Arg(words, 1), Arg(words, 2), police: flags.Contains("police"), stolen: flags.Contains("stolen"), make: make);
                    return true;

                case "enter":
                    RageHost.PutIntoVehicle(player, FindVehicle(Arg(words, 1)), -1);
                    return true;

                case "exit":
                    RageHost.TakeOutOfVehicle(player);
                    return true;

                case "speed":
                    // In m/s, the unit of Entity.Speed: a ped in a vehicle moves at the vehicle's speed.
                    float speed = float.Parse(Arg(words, 1), System.Globalization.CultureInfo.InvariantCulture);
                    if (player.CurrentVehicle != null) player.CurrentVehicle.Speed = speed;
                    else player.Speed = speed;
                    return true;

                case "id":
                    Ped given = FindPed(words);
                    Program.RunOnFiber("id", () =>
                    {
                        bool any = false;
                        if (Program.IsLoaded("PolicingRedefined")) { PrGiveIdentification(given); any = true; }
                        if (Program.IsLoaded("StopThePed")) { StpAskId(given); any = true; }
                        if (!any) Console.WriteLine("[host] neither Policing Redefined nor Stop The Ped is loaded: no ID event fired.");
                    });
                    return true;

                case "patdown":
                    Ped patted = FindPed(words);
                    // What the ped carries, after the name: items separated by ';'.
                    string[] carried = string.Join(" ", words.Skip(3)).Split(';')
                        .Select(i => i.Trim()).Where(i => i.Length > 0).ToArray();
                    Program.RunOnFiber("patdown", () =>
                    {
                        bool any = false;
                        if (Program.IsLoaded("PolicingRedefined")) { PrPatDown(patted, carried); any = true; }
                        if (Program.IsLoaded("StopThePed")) { StpPatDown(patted, carried); any = true; }
                        if (!any) Console.WriteLine("[host] neither Policing Redefined nor Stop The Ped is loaded: no pat-down event fired.");
                    });
                    return true;

                case "seize":
                    if (!Program.IsLoaded("PolicingRedefined")) throw new InvalidOperationException("Policing Redefined is not loaded");
                    Ped searched = FindPed(words);
                    Program.RunOnFiber("seize", () => PrSeize(searched));
                    return true;

                case "pullover":
                    Ped suspect = FindPed(words);
                    // An optional plate seats the suspect at the wheel of that vehicle first.
                    if (words.Length > 3) RageHost.PutIntoVehicle(suspect, FindVehicle(words[3]), -1);
                    Program.RunOnFiber("pullover", () =>
                    {
                        LspdfrHost.StartPullover(suspect);
                        if (Program.IsLoaded("StopThePed")) StpStopPed(suspect);
                    });
                    return true;

                case "ticket":
                    if (!Program.IsLoaded("StopThePed")) throw new InvalidOperationException("Stop The Ped is not loaded");
                    Ped ticketed = FindPed(words);
                    Program.RunOnFiber("ticket", () =>
                    {
                        if (!StpGiveTicket(ticketed)) Console.WriteLine("[host] " + ticketed.Forename + " " + ticketed.Surname + " has no outstanding ticket.");
                    });
                    return true;

                case "callout":
                    Callout(Arg(words, 1).ToLowerInvariant(), rest.Substring(words[1].Length).Trim());
                    return true;

                case "message":
                    if (!Program.IsLoaded("CalloutInterface")) throw new InvalidOperationException("Callout Interface is not loaded");
                    Program.RunOnFiber("message", () => CiMessage(_calloutName ?? string.Empty, rest));
                    return true;

                case "alpr":
                    AlprPass(player, FindVehicle(Arg(words, 1)));
                    return true;

                case "key":
                    Key(Arg(words, 1));
                    return true;

                case "move":
                    RageHost.MoveMouse(Number(words, 1), Number(words, 2));
                    return true;

                case "click":
                    RageHost.Click(Number(words, 1), Number(words, 2));
                    return true;

                case "scroll":
                    int notches = (int)Number(words, 1);
                    RageHost.Scroll(notches);
                    // One notch every other frame.
                    Program.RunFrames(2 * Math.Abs(notches));
                    return true;

                case "type":
                    RageHost.QueueKeyboardText(rest);
                    return true;

                case "cancel":
                    RageHost.QueueKeyboardCancel();
                    return true;

                case "wait":
                    Program.RunFor((int)Number(words, 1));
                    return true;

                case "shot":
                    Shot(rest);
                    return true;

                case "quit":
                    Quit();
                    return false;

                default:
                    throw new ArgumentException("unknown command: " + words[0]);
            }
        }

        /// <summary>The police mod unloads the plug-in.</summary>
        internal static void Quit()
        {
            Program.RunOnFiber("Finally", Program.Plugin.Finally);
        }

        private static void Callout(string action, string name)
        {
            switch (action)
            {
                case "offer":
                    if (name.Length == 0) throw new ArgumentException("callout offer NAME");
                    _calloutName = name;
                    Program.RunOnFiber("callout", () => _callout = LspdfrHost.OfferCallout(name));
                    break;
                case "accept":
                    if (_callout == null) throw new InvalidOperationException("no callout offered");
                    Program.RunOnFiber("callout", () =>
                    {
                        LspdfrHost.AcceptCallout(_callout);
                        // Callout Interface then sends the accepted callout's details.
                        if (Program.IsLoaded("CalloutInterface")) CiCalloutDetails(_calloutName, "Code 2", "LSPD");
                    });
                    break;
                case "finish":
                    if (_callout == null) throw new InvalidOperationException("no callout running");
                    Program.RunOnFiber("callout", () => LspdfrHost.FinishCallout(_callout));
                    _callout = null;
                    break;
                default:
                    throw new ArgumentException("callout offer NAME | accept | finish");
            }
        }

        /// <summary>A vehicle drives past the front of the patrol car: it is placed ahead of it for a while.</summary>
        private static void AlprPass(Ped player, Vehicle vehicle)
        {
            Vehicle patrol = player.CurrentVehicle ?? throw new InvalidOperationException("the player is not in a vehicle");
            vehicle.Position = patrol.GetOffsetPosition(new Vector3(0f, AlprDistanceAhead, 0f));
            vehicle.Heading = patrol.Heading;
            Program.RunFor(AlprPassMs);
        }

        /// <summary>Taps the last key of NAME (e.g. F7, or LControlKey+End) for one frame, the others held with it.</summary>
        private static void Key(string chord)
        {
            Keys[] keys = chord.Split('+').Select(k => (Keys)Enum.Parse(typeof(Keys), k.Trim(), true)).ToArray();
            Keys[] held = keys.Take(keys.Length - 1).ToArray();
            foreach (Keys k in held) RageHost.SetKey(k, true);
            RageHost.PressKey(keys[keys.Length - 1]);
            Program.RunFrames(1);
            foreach (Keys k in held) RageHost.SetKey(k, false);
        }

        /// <summary>Draws the next frame's Rage.Graphics calls onto a bitmap at Game.Resolution and saves it as PNG.</summary>
        private static void Shot(string file)
        {
            if (file.Length == 0) throw new ArgumentException("shot FILE.png");
            string path = Path.GetFullPath(Path.Combine(Program.StartDirectory, file));
            Size size = Game.Resolution;
            using (var bitmap = new Bitmap(size.Width, size.Height))
            using (var target = System.Drawing.Graphics.FromImage(bitmap))
            {
                // A plain backdrop where the game world would be.
                target.Clear(Color.FromArgb(255, 54, 62, 70));
                RageHost.SetGraphicsTarget(target);
                Program.RunFrames(1);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                bitmap.Save(path, ImageFormat.Png);
            }
            Console.WriteLine("[host] saved " + path);
        }

        private static Ped FindPed(string[] words)
        {
            string first = Arg(words, 1), last = Arg(words, 2);
            return World.GetAllPeds().LastOrDefault(p =>
                       string.Equals(p.Forename, first, StringComparison.OrdinalIgnoreCase) &&
                       string.Equals(p.Surname, last, StringComparison.OrdinalIgnoreCase))
                   ?? throw new ArgumentException("no ped named " + first + " " + last);
        }

        private static Vehicle FindVehicle(string plate) =>
            World.GetAllVehicles().LastOrDefault(v => string.Equals(v.LicensePlate, plate, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException("no vehicle with plate " + plate);

        private static string Arg(string[] words, int index) =>
            index < words.Length ? words[index] : throw new ArgumentException(words[0] + ": missing argument " + index);

        private static float Number(string[] words, int index) =>
            float.Parse(Arg(words, index), System.Globalization.CultureInfo.InvariantCulture);

        // ---- the add-ons' events: separate methods, so an add-on's assembly is needed only when one runs ----

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void PrGiveIdentification(Ped ped) => PolicingRedefined.API.PrHost.GiveIdentification(ped);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void PrPatDown(Ped ped, string[] items) =>
            PolicingRedefined.API.PrHost.PatDown(ped, items.Select(i => new PolicingRedefined.Interaction.Assets.SearchItem(i)).ToArray());

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void PrSeize(Ped ped) => PolicingRedefined.API.PrHost.Seize(ped);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void StpAskId(Ped ped) => StopThePed.API.Events.RaiseAskId(ped);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void StpPatDown(Ped ped, string[] items) => StopThePed.API.Events.RaisePatDown(ped, items);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool StpGiveTicket(Ped ped) => StopThePed.API.Functions.GiveOutstandingTicket(ped);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void StpStopPed(Ped ped) => StopThePed.API.Events.RaiseStopPed(ped);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void CiCalloutDetails(string callout, string priority, string agency) =>
            CalloutInterface.API.Events.RaiseCalloutDetails(callout, priority, agency);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void CiMessage(string callout, string message) =>
            CalloutInterface.API.Events.RaiseMessage(callout, message);
    }
}
