using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CommonDataFramework.API;
using LSPD_First_Response.Mod.API;
using pdComp.UI.Overlay;
using PolicingRedefined.API;
using Rage;

namespace pdComp.Tests
{
    /// <summary>
    /// A game folder with pdComp's shipped files (and the add-on dlls asked for), the plug-in loaded
    /// once as the host loads it, and the officer on duty; disposing goes off duty and resets the
    /// stand-ins, so the next test starts from nothing.
    /// </summary>
    internal sealed class OnDuty : IDisposable
    {
        private static Main _plugin;
        private readonly GameFolder _folder = new GameFolder();

        public OnDuty(string configIni = null, bool cdf = true, bool stp = false, bool goOnDuty = true)
        {
            Rage.Host.Output = null;
            ResetStandIns();
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            string shipped = Path.Combine(bin, "Plugins", "LSPDFR", "pdComp");
            foreach (string file in Directory.GetFiles(shipped, "*", SearchOption.AllDirectories))
                Copy(file, Path.Combine(PluginDir, file.Substring(shipped.Length + 1)));
            if (cdf) Copy(Path.Combine(bin, "CommonDataFramework.dll"), Path.Combine(Root, "Plugins", "LSPDFR", "CommonDataFramework.dll"));
            if (stp) Copy(Path.Combine(bin, "addons", "StopThePed.dll"), Path.Combine(Root, "Plugins", "LSPDFR", "StopThePed.dll"));
            if (configIni != null) File.WriteAllText(PluginConfigPath, configIni);
            if (_plugin == null) { _plugin = new Main(); _plugin.Initialize(); }
            if (goOnDuty) GoOnDuty();
        }

        /// <summary>Goes on duty and gives the new fibers their first turn, as the game's next frame would.</summary>
        public static void GoOnDuty()
        {
            LspdfrHost.SetOnDuty(true);
            Rage.Host.RunFrames(1);
        }

        public string Root => _folder.Root;
        public string PluginDir => Path.Combine(Root, "Plugins", "LSPDFR", "pdComp");
        public string PluginConfigPath => Path.Combine(Root, Config.PluginConfig.ConfigFilePath);

        public static IEnumerable<string> Notifications { get { lock (Rage.Host.Notifications) return Rage.Host.Notifications.ToList(); } }

        /// <summary>Taps the configured computer hotkey (with its modifier held) and lets the controller see it.</summary>
        public static void PressHotkey()
        {
            var cfg = Main.Config;
            if (cfg.ModifierKey != Keys.None) Rage.Host.SetKey(cfg.ModifierKey, true);
            Rage.Host.PressKey(cfg.OpenKey);
            Rage.Host.RunFrames(3);
            if (cfg.ModifierKey != Keys.None) Rage.Host.SetKey(cfg.ModifierKey, false);
        }

        /// <summary>Runs frames until the condition holds or some seconds of real time pass (some waits are timed by the clock).</summary>
        public static bool RunUntil(Func<bool> condition, int seconds = 5)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition() && DateTime.UtcNow < until) Rage.Host.RunFrames(1);
            return condition();
        }

        /// <summary>The page of the car terminal that Main built, entered as the overlay enters it and drawn once.</summary>
        public static T Page<T>() where T : IOverlayPage
        {
            var pages = (List<IOverlayPage>)typeof(ComputerOverlay)
                .GetField("_pages", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Main.Overlay);
            var page = pages.OfType<T>().First();
            page.OnEnter();
            Draw(page);
            return page;
        }

        public static readonly RectangleF Bounds = new RectangleF(0, 0, 1600, 900);

        public static void Draw(IOverlayPage page) => page.Draw(new Rage.Graphics(null), Bounds, PointF.Empty);

        /// <summary>Clicks the centre of a hit area the last Draw left in the page's field, then draws again.</summary>
        public static void Click(IOverlayPage page, string hitField)
        {
            ClickAt(page, (RectangleF)Field(page, hitField));
        }

        /// <summary>Clicks the toolbar button with this label, as drawn by the last Draw.</summary>
        public static void ClickToolbar(IOverlayPage page, string label)
        {
            var button = ((List<Win2kChrome.ToolbarHit>)Field(page, "_toolbarHits")).Single(h => h.Label == label);
            Assert(button.Enabled, label + " is disabled");
            ClickAt(page, button.Bounds);
        }

        /// <summary>Clicks the first entry of a list of hit areas the last Draw left in the page (its rectangle in "Rect" or "Bounds").</summary>
        public static void ClickItem(IOverlayPage page, string listField, Func<object, bool> pick)
        {
            var item = ((System.Collections.IEnumerable)Field(page, listField)).Cast<object>().First(pick);
            ClickAt(page, (RectangleF)(Field(item, "Rect") ?? Field(item, "Bounds")));
        }

        /// <summary>A private field of a page or of one of its entries (what the page shows).</summary>
        public static object Field(object owner, string name) =>
            owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)?.GetValue(owner);

        public static void ClickAt(IOverlayPage page, RectangleF r)
        {
            Assert(!r.IsEmpty, "nothing drawn to click");
            // A third of the way in: inside any button, and clear of controls at a row's right end.
            page.OnClick(new PointF(r.X + r.Width / 3f, r.Y + r.Height / 2f));
            Draw(page);
        }

        private static void Assert(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }

        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Copy(from, to, true);
        }

        private static void ResetStandIns()
        {
            Rage.Host.Reset();
            LspdfrHost.Reset();
            PrHost.Reset();
            CdfHost.Reset();
        }

        public void Dispose()
        {
            LspdfrHost.SetOnDuty(false);
            ResetStandIns();
            _folder.Dispose();
        }
    }
}
