// Stands in for the game's plug-in host API: Game (log, notifications, keys, pause, resolution,
// the local player, textures and the per-frame render event). State comes from the host (Host.cs).
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Rage
{
    public static class Game
    {
        private static uint _nextNotification = 1;
        private static bool _paused;

        /// <summary>Prints the line to standard output at once.</summary>
        public static void LogTrivial(string text)
        {
            Host.Write(text, Host.Log);
        }

        public static uint DisplayNotification(string text)
        {
            Host.Write("[notification] " + text, Host.Notifications);
            lock (Host.Log) return _nextNotification++;
        }

        public static uint DisplayNotification(string textureDictionaryName, string textureName, string title, string subtitle, string text)
        {
            Host.Write("[notification] " + title + " | " + subtitle + " | " + text, Host.Notifications);
            lock (Host.Log) return _nextNotification++;
        }

        /// <summary>True in the first frame the key is down (it was up in the frame before).</summary>
        public static bool IsKeyDown(Keys key) => Host.Input.KeyPressed(key);

        /// <summary>True in every frame the key is held.</summary>
        public static bool IsKeyDownRightNow(Keys key) => Host.Input.KeyHeld(key);

        /// <summary>While paused, the world clock stands still; fibers and frames still run.</summary>
        public static bool IsPaused
        {
            get => _paused;
            set
            {
                if (_paused != value) Host.Write("[game] " + (value ? "paused" : "unpaused"), null);
                _paused = value;
            }
        }

        public static Player LocalPlayer { get; internal set; } = new Player(new Ped(new Model("mp_m_freemode_01"), new Vector3(0f, 0f, 0f), 0f));

        public static Size Resolution { get; internal set; } = new Size(1920, 1080);

        /// <summary>Raised once a frame, after every fiber had its turn (Host.RunFrames).</summary>
        public static event EventHandler<GraphicsEventArgs> RawFrameRender;

        internal static void RaiseRawFrameRender(Graphics graphics)
        {
            var handlers = RawFrameRender;
            if (handlers == null) return;
            var args = new GraphicsEventArgs(graphics);
            foreach (EventHandler<GraphicsEventArgs> handler in handlers.GetInvocationList())
            {
                try { handler(null, args); }
                catch (Exception ex) { LogTrivial("[RawFrameRender] handler failed: " + ex); }
            }
        }

        /// <summary>A text label's text: the host declares makes by their text, so a label reads as itself.</summary>
        public static string GetLocalizedString(string labelName) => labelName;

        /// <summary>Loads the image file (a copy, so the file is not kept open).</summary>
        public static Texture CreateTextureFromFile(string filePath)
        {
            using (var image = Image.FromFile(filePath))
                return new Texture(new Bitmap(image));
        }
    }
}
