// Stands in for the game's plug-in host API: NativeFunction, which calls the game's natives by
// name. It answers the natives pdComp calls, from the state the host set (Host.cs): controls and
// mouse, the on-screen keyboard, ped headshots, line of sight, a model's make. Natives that only
// change game state (controls off, HUD hidden, effects, sounds, tasks) are no-ops; an unknown
// native returns the default value and is logged once.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace Rage.Native
{
    /// <summary>
    /// Every native call, whether through CallByName or the dynamic Natives, goes through Call's
    /// switch on the capitalised native name. Any native not listed there returns null, and Convert
    /// turns that null into the requested type's default value, such as false, 0 or null.
    /// </summary>
    public static class NativeFunction
    {
        private static readonly HashSet<string> _unknownLogged = new HashSet<string>();
        private static readonly Dictionary<int, IntPtr> _headshots = new Dictionary<int, IntPtr>();
        private static int _nextHeadshot = 1;

        /// <summary>Call a native as a method: Natives.NAME&lt;T&gt;(args) or Natives.PascalCaseName(args).</summary>
        public static dynamic Natives { get; } = new NativeCaller();

        public static T CallByName<T>(string name, params object[] arguments)
        {
            return (T)Convert(Call(name, arguments ?? new object[0]), typeof(T));
        }

        internal static object Call(string name, object[] a)
        {
            var input = Host.Input;
            switch (name)
            {
                case "IS_DISABLED_CONTROL_PRESSED": return input.ControlHeld(Int(a, 1));
                case "IS_DISABLED_CONTROL_JUST_PRESSED": return input.ControlPressed(Int(a, 1));
                case "GET_DISABLED_CONTROL_NORMAL": return input.ControlNormal(Int(a, 1));
                case "IS_USING_KEYBOARD_AND_MOUSE": return input.UsingKeyboardAndMouse;

                case "DISABLE_ALL_CONTROL_ACTIONS":
                case "HIDE_HUD_AND_RADAR_THIS_FRAME":
                case "ANIMPOSTFX_PLAY":
                case "ANIMPOSTFX_STOP":
                case "PLAY_SOUND_FRONTEND":
                case "SET_ENTITY_COLLISION":
                case "TASK_TURN_PED_TO_FACE_ENTITY":
                case "SET_SCRIPT_GFX_DRAW_ORDER":
                    return null;

                case "DISPLAY_ONSCREEN_KEYBOARD": OnscreenKeyboard.Display(Str(a, 1), Str(a, 3)); return null;
                case "UPDATE_ONSCREEN_KEYBOARD": return OnscreenKeyboard.Update();
                case "GET_ONSCREEN_KEYBOARD_RESULT": return OnscreenKeyboard.Result;

                case "GET_MAKE_NAME_FROM_VEHICLE_MODEL":
                    lock (Model.Declared)
                        return Model.Declared.TryGetValue(System.Convert.ToUInt32(a.ElementAtOrDefault(0) ?? 0u), out var model) ? model.Make ?? string.Empty : string.Empty;

                case "HAS_ENTITY_CLEAR_LOS_TO_ENTITY":
                {
                    var from = a.ElementAtOrDefault(0) as Entity;
                    var to = a.ElementAtOrDefault(1) as Entity;
                    if (from == null || to == null || !from.Exists() || !to.Exists()) return false;
                    var start = from.Position; start.Z += from.Height * 0.5f;
                    var end = to.Position; end.Z += to.Height * 0.5f;
                    var hit = World.TraceLine(start, end, TraceFlags.None, from);
                    return !hit.Hit || hit.HitEntity == to;
                }

                case "REGISTER_PEDHEADSHOT":
                    lock (_headshots)
                    {
                        if (!(a.ElementAtOrDefault(0) is Ped ped) || !ped.Exists()) return 0;
                        int handle = _nextHeadshot++;
                        // The texture dictionary name handed back has no image behind it. In the
                        // game, the same string names a streamed headshot texture.
                        _headshots[handle] = Marshal.StringToHGlobalAnsi("CHAR_PEDHEADSHOT_" + handle);
                        return handle;
                    }
                case "IS_PEDHEADSHOT_VALID":
                // Here a headshot is valid and ready as soon as it is registered. In the game,
                // IS_PEDHEADSHOT_READY stays false for some frames while the image is being
                // generated.
                case "IS_PEDHEADSHOT_READY":
                    lock (_headshots) return _headshots.ContainsKey(Int(a, 0));
                case "GET_PEDHEADSHOT_TXD_STRING":
                    lock (_headshots) return _headshots.TryGetValue(Int(a, 0), out var txd) ? txd : IntPtr.Zero;
                case "UNREGISTER_PEDHEADSHOT":
                    lock (_headshots)
                    {
                        if (_headshots.TryGetValue(Int(a, 0), out var p)) { Marshal.FreeHGlobal(p); _headshots.Remove(Int(a, 0)); }
                        return null;
                    }
                case "DRAW_SPRITE":
                {
                    // Centre, width and height are fractions of the screen.
                    var res = Game.Resolution;
                    float w = Float(a, 4) * res.Width, h = Float(a, 5) * res.Height;
                    // Only the position and size arguments are read here. The texture dictionary
                    // and name, rotation and colour arguments, which the game's DRAW_SPRITE uses,
                    // are ignored, so every sprite draws the same way.
                    Graphics.DrawSprite(new RectangleF(Float(a, 2) * res.Width - w / 2f, Float(a, 3) * res.Height - h / 2f, w, h));
                    return null;
                }
            }

            lock (_unknownLogged)
                if (_unknownLogged.Add(name)) Game.LogTrivial("[natives] " + name + " is not answered here; it returns the default value.");
            return null;
        }

        /// <summary>DisplayOnscreenKeyboard → DISPLAY_ONSCREEN_KEYBOARD; names already in capitals stay.</summary>
        internal static string NativeName(string name)
        {
            if (name.ToUpperInvariant() == name) return name;
            var sb = new StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (i > 0 && char.IsUpper(c) && (char.IsLower(name[i - 1]) || char.IsDigit(name[i - 1]))) sb.Append('_');
                sb.Append(char.ToUpperInvariant(c));
            }
            return sb.ToString();
        }

        internal static object Convert(object value, Type type)
        {
            if (type == typeof(void) || type == typeof(object)) return value;
            if (value == null) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type.IsInstanceOfType(value)) return value;
            if (type == typeof(string)) return value.ToString();
            return System.Convert.ChangeType(value, type);
        }

        private static int Int(object[] a, int i) => a.Length > i && a[i] != null ? System.Convert.ToInt32(a[i]) : 0;
        private static float Float(object[] a, int i) => a.Length > i && a[i] != null ? System.Convert.ToSingle(a[i]) : 0f;
        private static string Str(object[] a, int i) => a.Length > i ? a[i] as string : null;

        /// <summary>Backs NativeFunction.Natives: any method call is a native call; its type argument is the return type.</summary>
        private sealed class NativeCaller : DynamicObject
        {
            public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
            {
                object value = Call(NativeName(binder.Name), args ?? new object[0]);
                Type type = TypeArgument(binder);
                result = type == null ? value : Convert(value, type);
                return true;
            }

            /// <summary>The C# binder keeps the call's type arguments in a property it does not expose by type.</summary>
            private static Type TypeArgument(InvokeMemberBinder binder)
            {
                foreach (var t in new[] { binder.GetType() }.Concat(binder.GetType().GetInterfaces()))
                {
                    var prop = t.GetProperty("TypeArguments", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (prop?.GetValue(binder) is IEnumerable<Type> types) return types.FirstOrDefault();
                }
                return null;
            }
        }
    }

    /// <summary>The game's on-screen keyboard: the host queues the answers (a text, or null for cancel).</summary>
    internal static class OnscreenKeyboard
    {
        private static readonly object _sync = new object();
        private static readonly Queue<string> _answers = new Queue<string>();
        private static int _status = 3;

        internal static string Result { get; private set; }

        internal static void Queue(string answer) { lock (_sync) _answers.Enqueue(answer); }

        internal static void Display(string title, string defaultText)
        {
            lock (_sync)
            {
                Result = null;
                _status = 0;
            }
            Host.Write("[keyboard] " + title + (string.IsNullOrEmpty(defaultText) ? string.Empty : " (default: " + defaultText + ")"), null);
        }

        /// <summary>0 while editing, 1 once answered with text, 2 once cancelled, 3 when no keyboard was shown.</summary>
        internal static int Update()
        {
            lock (_sync)
            {
                if (_status != 0 || _answers.Count == 0) return _status;
                string answer = _answers.Dequeue();
                Result = answer;
                _status = answer == null ? 2 : 1;
                return _status;
            }
        }

        internal static void Clear()
        {
            lock (_sync) { _answers.Clear(); _status = 3; Result = null; }
        }
    }
}
