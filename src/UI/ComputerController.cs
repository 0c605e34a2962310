/*
 * Polls the open hotkey on its own game fiber and, on each press, closes whichever overlay is open
 * or opens one based on where the player is. Closing takes priority over opening, and the car
 * computer is preferred over the tablet when its conditions hold; the tablet opens only after a
 * short hold animation.
 */
using LSPD_First_Response.Mod.API;
using Rage;
using System.Windows.Forms;
using pdComp.Config;
using pdComp.UI.Input;
using pdComp.UI.Overlay;

namespace pdComp.UI
{
    internal class ComputerController
    {
        private readonly PluginConfig _config;
        private readonly ComputerOverlay _overlay;
        private readonly TabletOverlay _tablet;
        private readonly TabletUseAnimation _tabletUse;
        /// <summary>
        /// Read by the loop each frame and by the tablet intro's continue check, so Stop both ends
        /// the loop and cuts short an intro in progress.
        /// </summary>
        private bool _running;

        public ComputerController(
            PluginConfig config, 
            ComputerOverlay overlay, 
            TabletOverlay tablet)
        {
            _config = config;
            _overlay = overlay;
            _tablet = tablet;
            _tabletUse = new TabletUseAnimation();
        }

        public void Start()
        {
            // Prevents a second polling fiber from starting.
            if (_running) return;
            _running = true;
            GameFiber.StartNew(Loop);
        }

        public void Stop()
        {
            _running = false;
            _overlay?.Close();
            _tablet?.Close();
            _tabletUse.Stop();
        }

        /// <summary>
        /// Yields before checking so the fiber gives up control each frame. The tablet intro runs
        /// synchronously inside this loop, so presses made during the intro are not polled.
        /// </summary>
        private void Loop()
        {
            while (_running)
            {
                GameFiber.Yield();
                if (ComputerHotkey.Pressed(_config))
                {
                    if (_overlay != null && _overlay.IsOpen)
                    {
                        
                        // A pending text prompt is cancelled before closing so it does not outlive
                        // the overlay.
                        TextInputPrompt.CancelActive();
                        _overlay.Close();
                    }
                    else if (_tablet != null && _tablet.IsOpen)
                    {
                        TextInputPrompt.CancelActive();
                        _tablet.Close();
                        // The tablet also drops its prop and hold animation when closed.
                        _tabletUse.Stop();
                    }
                    else if (CarComputerPreconditionsMet())
                    {
                        _overlay?.Open();
                    }
                    else if (TabletPreconditionsMet())
                    {
                        OpenTabletWithAnimation();
                    }
                    
                }
            }
        }

        /// <summary>
        /// Checks whether the player meets the conditions to open the
        /// computer.
        /// </summary>
        private bool CarComputerPreconditionsMet()
        {
            Ped player = Game.LocalPlayer.Character;
            if (!player.Exists() || !player.IsInAnyVehicle(false))
            {
                return false;
            }
            
            Vehicle vehicle = player.CurrentVehicle;
            if (!vehicle.Exists())
            {
                return false;
            }

            if (_config.RequirePoliceVehicle)
            {
                if (!vehicle.Model.IsLawEnforcementVehicle)
                {
                    return false;
                }
            }

            // Speed above 0.5 counts as moving; with RequireStationaryVehicle off, a moving
            // vehicle still passes.
            if (_config.RequireStationaryVehicle && vehicle.Speed > 0.5f)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks whether the player has the required conditions to use the handheld tablet version of the computer.
        /// </summary>
        private bool TabletPreconditionsMet()
        {
            Ped player = Game.LocalPlayer.Character;
            if (!player.Exists() || player.IsInAnyVehicle(false))
            {
                return false;
            }
            
            // On foot the limit is 0.35 and has no config switch, unlike the vehicle check.
            if (player.Speed > 0.35f)
            {
                return false; // Player is moving too fast
            }
            
            return true;
        }

        private void OpenTabletWithAnimation()
        {
            if (_tablet == null) return;

            // The continue check ends the intro if the controller stops or the player moves or
            // enters a vehicle; a null config hides HUD and radar by default.
            _tabletUse.OpenWithIntro(
                () => _tablet.Open(),
                () => _running && TabletPreconditionsMet(),
                _config == null || _config.HideHudAndRadarWhileComputerOpen);
        }
    }
}
