// Stands in for the game's plug-in host API: the host-facing surface. The game itself is not
// here, so whoever plays the host (the host example in stubs/Host, the tests) drives the world
// through this internal class:
//
//   World      AddPed / AddVehicle / DefineVehicleModel / PutIntoVehicle / TakeOutOfVehicle;
//              entity state through the internal setters (Entity.Position, Heading, Speed, Height;
//              Ped.IsDead; Vehicle.PrimaryColor, SecondaryColor), World.DateTime, Game.Resolution,
//              Game.LocalPlayer.Character.
//   Input      SetKey / PressKey (Keys), MoveMouse / Click / Scroll (pixels, notches), SetControl
//              (a game control id, e.g. a pad button), UsingKeyboardAndMouse.
//              Input is sampled at the start of each frame; a "press" lasts exactly one frame.
//   Keyboard   QueueKeyboardText / QueueKeyboardCancel answer on-screen keyboards in order.
//   Frames     RunFrames(n) / RunFor(ms): each frame advances game time by FrameTimeMs, gives
//              every live fiber its turn once, then raises Game.RawFrameRender.
//              SetGraphicsTarget(g) makes the next frame's Rage.Graphics calls draw onto g.
//   Output     Log / Notifications keep every printed line; Output (default Console.WriteLine)
//              prints them as they happen.
//   Reset      ends all fibers and empties the world and the input (for tests).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Rage
{
    internal static class Host
    {
        // ---- output ----
        internal static readonly List<string> Log = new List<string>();
        internal static readonly List<string> Notifications = new List<string>();
        internal static Action<string> Output = Console.WriteLine;

        internal static void Write(string line, List<string> list)
        {
            if (list != null) lock (list) list.Add(line);
            Output?.Invoke(line);
        }

        // ---- world ----
        private static int _placed;

        /// <summary>Adds a ped; with no position it stands a few metres in front of the player.</summary>
        internal static Ped AddPed(string forename, string surname, string model = "a_m_y_genstreet_01", Vector3? position = null, float heading = 0f)
        {
            return new Ped(new Model(model), position ?? NextSpot(3f), heading) { Forename = forename, Surname = surname };
        }

        /// <summary>Declares what a vehicle model is; a police model is an emergency vehicle too. With no make, one declared before stays.</summary>
        internal static void DefineVehicleModel(string name, bool police = false, bool emergency = false, bool bike = false, bool bicycle = false, bool quadBike = false, string make = null)
        {
            uint hash = Model.HashOf(name ?? string.Empty);
            lock (Model.Declared)
                Model.Declared[hash] = new Model.Info
                {
                    Make = make ?? (Model.Declared.TryGetValue(hash, out var before) ? before.Make : null),
                    IsVehicle = true,
                    IsLawEnforcementVehicle = police,
                    IsEmergencyVehicle = police || emergency,
                    IsBike = bike,
                    IsBicycle = bicycle,
                    IsQuadBike = quadBike,
                };
        }

        /// <summary>Adds a vehicle (declaring its model as a vehicle, police or of a make if asked); with no position it stands in front of the player.</summary>
        internal static Vehicle AddVehicle(string plate, string model, bool police = false, bool stolen = false, float speed = 0f, Vector3? position = null, float heading = 0f, Color? primary = null, Color? secondary = null, string make = null)
        {
            var m = new Model(model);
            if (police || make != null || !m.IsVehicle) DefineVehicleModel(model, police || m.IsLawEnforcementVehicle, m.IsEmergencyVehicle, make: make);
            return new Vehicle(m, position ?? NextSpot(8f), heading)
            {
                LicensePlate = plate ?? string.Empty,
                IsStolen = stolen,
                Speed = speed,
                PrimaryColor = primary ?? Color.Black,
                SecondaryColor = secondary ?? Color.Black,
            };
        }

        /// <summary>Seats the ped (seat -1 is the driver's); it then moves with the vehicle.</summary>
        internal static void PutIntoVehicle(Ped ped, Vehicle vehicle, int seat = -1)
        {
            ped.CurrentVehicle = vehicle;
            ped.Seat = seat;
        }

        /// <summary>The ped gets out and stands beside the vehicle, still.</summary>
        internal static void TakeOutOfVehicle(Ped ped)
        {
            var v = ped.CurrentVehicle;
            if (v != null) ped.Position = v.GetOffsetPosition(new Vector3(-2f, 0f, 0f));
            ped.CurrentVehicle = null;
            ped.Speed = 0f;
        }

        private static Vector3 NextSpot(float ahead)
        {
            var player = Game.LocalPlayer.Character;
            int n = Interlocked.Increment(ref _placed);
            return player.GetOffsetPosition(new Vector3((n % 5 - 2) * 2.5f, ahead, 0f));
        }

        // ---- input ----
        internal static readonly InputState Input = new InputState();

        internal static void SetKey(Keys key, bool down) => Input.SetKey(key, down);
        internal static void PressKey(Keys key) => Input.Tap(key);
        internal static void MoveMouse(float x, float y) => Input.MoveMouse(x, y);
        internal static void Click(float x, float y) { Input.MoveMouse(x, y); Input.TapMouse(MouseButtons.Left); }
        internal static void Scroll(int notches) => Input.Scroll(notches);
        internal static void SetControl(int control, bool down) => Input.SetControl(control, down);
        internal static bool UsingKeyboardAndMouse { get => Input.UsingKeyboardAndMouse; set => Input.UsingKeyboardAndMouse = value; }

        // ---- on-screen keyboard ----
        internal static void QueueKeyboardText(string text) => Native.OnscreenKeyboard.Queue(text ?? string.Empty);
        internal static void QueueKeyboardCancel() => Native.OnscreenKeyboard.Queue(null);

        // ---- frames ----
        private static readonly object _frameLock = new object();
        private static readonly List<GameFiber> _fibers = new List<GameFiber>();
        private static Thread _frameThread;
        private static long _gameTime;

        internal static int FrameTimeMs = 16;
        internal static long GameTime => Interlocked.Read(ref _gameTime);
        internal static System.Drawing.Graphics FrameTarget { get; private set; }
        private static System.Drawing.Graphics _nextTarget;

        /// <summary>The next frame's Rage.Graphics calls draw onto this target (null: none).</summary>
        internal static void SetGraphicsTarget(System.Drawing.Graphics target) { _nextTarget = target; }

        internal static void RunFrames(int count)
        {
            for (int i = 0; i < count; i++) RunFrame();
        }

        /// <summary>Runs frames until that many milliseconds of game time have passed.</summary>
        internal static void RunFor(int milliseconds)
        {
            long until = GameTime + Math.Max(0, milliseconds);
            while (GameTime < until) RunFrame();
        }

        internal static void AddFiber(GameFiber fiber)
        {
            lock (_fibers) _fibers.Add(fiber);
        }

        /// <summary>
        /// GameFiber.Yield off a fiber: runs a frame unless this thread is already inside one
        /// (returns false then). Another thread running frames is waited for briefly.
        /// </summary>
        internal static bool FrameOffFiber()
        {
            if (_frameThread == Thread.CurrentThread) return false;
            if (_frameThread != null) { Thread.Sleep(1); return true; }
            RunFrame();
            return true;
        }

        private static void RunFrame()
        {
            lock (_frameLock)
            {
                _frameThread = Thread.CurrentThread;
                FrameTarget = _nextTarget;
                _nextTarget = null;
                try
                {
                    Interlocked.Add(ref _gameTime, FrameTimeMs);
                    if (!Game.IsPaused) World.DateTime = World.DateTime.AddMilliseconds(FrameTimeMs);
                    Input.BeginFrame();

                    for (int i = 0; ; i++)
                    {
                        GameFiber fiber;
                        lock (_fibers)
                        {
                            if (i >= _fibers.Count) break;
                            fiber = _fibers[i];
                        }
                        if (fiber.Finished || fiber.WakeAt > GameTime) continue;
                        fiber.WakeAt = 0;
                        fiber.Resume();
                    }
                    lock (_fibers) _fibers.RemoveAll(f => f.Finished);

                    Game.RaiseRawFrameRender(new Graphics(FrameTarget));
                }
                finally
                {
                    FrameTarget = null;
                    _frameThread = null;
                }
            }
        }

        /// <summary>Ends every fiber and empties the world, the input, the keyboard queue and the output lists.</summary>
        internal static void Reset()
        {
            lock (_frameLock)
            {
                GameFiber[] fibers;
                lock (_fibers) { fibers = _fibers.ToArray(); _fibers.Clear(); }
                foreach (var f in fibers) f.Abort();
                foreach (var e in World.Entities) e.Delete();
                Game.LocalPlayer.Character = new Ped(new Model("mp_m_freemode_01"), new Vector3(0f, 0f, 0f), 0f);
                Game.IsPaused = false;
                Input.Clear();
                Native.OnscreenKeyboard.Clear();
                lock (Log) Log.Clear();
                lock (Notifications) Notifications.Clear();
                _placed = 0;
            }
        }
    }

    /// <summary>Key, mouse and control state as the host set it, sampled once a frame.</summary>
    internal sealed class InputState
    {
        // Game control ids the mouse maps to.
        internal const int Attack = 24, CursorAccept = 237, CursorX = 239, CursorY = 240,
            CursorScrollUp = 241, CursorScrollDown = 242, WeaponWheelNext = 14, WeaponWheelPrev = 15, SelectNextWeapon = 16, SelectPrevWeapon = 17;

        private readonly object _sync = new object();
        private readonly HashSet<Keys> _held = new HashSet<Keys>();
        private readonly HashSet<Keys> _taps = new HashSet<Keys>();
        private readonly HashSet<int> _controlsHeld = new HashSet<int>();
        private HashSet<Keys> _keysNow = new HashSet<Keys>(), _keysBefore = new HashSet<Keys>();
        private HashSet<int> _controlsNow = new HashSet<int>(), _controlsBefore = new HashSet<int>();
        private bool _leftTap;
        private int _scroll;

        internal float MouseX, MouseY;
        internal bool UsingKeyboardAndMouse = true;

        internal void SetKey(Keys key, bool down) { lock (_sync) { if (down) _held.Add(key); else _held.Remove(key); } }
        internal void Tap(Keys key) { lock (_sync) _taps.Add(key); }
        internal void MoveMouse(float x, float y) { lock (_sync) { MouseX = x; MouseY = y; } }
        internal void Scroll(int notches) { lock (_sync) _scroll += notches; }
        internal void SetControl(int control, bool down) { lock (_sync) { if (down) _controlsHeld.Add(control); else _controlsHeld.Remove(control); } }
        internal void TapMouse(MouseButtons button) { lock (_sync) if (button == MouseButtons.Left) _leftTap = true; }

        internal void BeginFrame()
        {
            lock (_sync)
            {
                _keysBefore = _keysNow;
                _controlsBefore = _controlsNow;
                _keysNow = new HashSet<Keys>(_held);
                _keysNow.UnionWith(_taps);
                _controlsNow = new HashSet<int>(_controlsHeld);
                if (_leftTap) { _keysNow.Add(Keys.LButton); _controlsNow.UnionWith(new[] { Attack, CursorAccept }); }
                // One wheel notch a frame, with a frame between notches, so each one is a fresh press.
                bool scrolledBefore = _controlsBefore.Contains(CursorScrollUp) || _controlsBefore.Contains(CursorScrollDown);
                if (_scroll != 0 && !scrolledBefore)
                {
                    if (_scroll > 0) _controlsNow.UnionWith(new[] { CursorScrollUp, WeaponWheelPrev, SelectPrevWeapon });
                    else _controlsNow.UnionWith(new[] { CursorScrollDown, WeaponWheelNext, SelectNextWeapon });
                    _scroll -= Math.Sign(_scroll);
                }
                _taps.Clear();
                _leftTap = false;
            }
        }

        internal bool KeyHeld(Keys key) { lock (_sync) return _keysNow.Contains(key); }
        internal bool KeyPressed(Keys key) { lock (_sync) return _keysNow.Contains(key) && !_keysBefore.Contains(key); }

        internal bool ControlHeld(int control) { lock (_sync) return _controlsNow.Contains(control); }
        internal bool ControlPressed(int control) { lock (_sync) return _controlsNow.Contains(control) && !_controlsBefore.Contains(control); }

        /// <summary>A control's value from 0 to 1: the cursor's position across the screen, or 1 for a held control.</summary>
        internal float ControlNormal(int control)
        {
            lock (_sync)
            {
                var res = Game.Resolution;
                if (control == CursorX) return res.Width > 0 ? Math.Max(0f, Math.Min(1f, MouseX / res.Width)) : 0f;
                if (control == CursorY) return res.Height > 0 ? Math.Max(0f, Math.Min(1f, MouseY / res.Height)) : 0f;
                return _controlsNow.Contains(control) ? 1f : 0f;
            }
        }

        internal void Clear()
        {
            lock (_sync)
            {
                _held.Clear(); _taps.Clear(); _controlsHeld.Clear();
                _keysNow.Clear(); _keysBefore.Clear(); _controlsNow.Clear(); _controlsBefore.Clear();
                _leftTap = false;
                _scroll = 0;
                MouseX = MouseY = 0f;
                UsingKeyboardAndMouse = true;
            }
        }
    }
}
