/*
 * Static helpers that read the current scene from the game and LSPDFR, returning null or a
 * fallback string instead of throwing when something is missing.
 */
using LSPD_First_Response.Mod.API;
using System;

namespace pdComp.World
{
    internal static class SceneHelper
    {
        
        public static Rage.Ped GetCurrentPulloverSuspect()
        {
            LHandle pullover;
            // Any exception while getting the current pullover handle yields null.
            try { pullover = Functions.GetCurrentPullover(); }
            catch { return null; }
            if (pullover == null) return null;

            try { return Functions.GetPulloverSuspect(pullover); }
            catch (ArgumentException) { return null; }   // not a pullover handle
            catch (Exception ex)
            {
                // Other exceptions are logged before returning null.
                Rage.Game.LogTrivial("[pdComp] SceneHelper.GetCurrentPulloverSuspect: " + ex.Message);
                return null;
            }
        }

        
        /// <summary>
        /// Null unless the suspect exists and is in a vehicle right now; a suspect who has left the
        /// car gives null.
        /// </summary>
        public static Rage.Vehicle GetCurrentPulloverVehicle()
        {
            var suspect = GetCurrentPulloverSuspect();
            if (suspect == null || !suspect.Exists()) return null;
            if (!suspect.IsInAnyVehicle(false)) return null;
            var v = suspect.CurrentVehicle;
            return (v != null && v.Exists()) ? v : null;
        }

        
        public static Rage.Vehicle GetPlayerVehicle()
        {
            var player = Rage.Game.LocalPlayer.Character;
            if (!player.Exists() || !player.IsInAnyVehicle(false)) return null;
            var v = player.CurrentVehicle;
            return (v != null && v.Exists()) ? v : null;
        }

        
        /// <summary>
        /// Scans every ped using squared distances, so the default 30 becomes a 900 threshold. The
        /// strict comparison leaves out a ped exactly at the limit, and on ties the first ped
        /// scanned is kept.
        /// </summary>
        public static Rage.Ped GetNearestPed(float maxDistance = 30.0f)
        {
            var player = Rage.Game.LocalPlayer.Character;
            if (!player.Exists()) return null;

            Rage.Ped nearest = null;
            float nearestDistSq = maxDistance * maxDistance;

            foreach (Rage.Ped ped in Rage.World.GetAllPeds())
            {
                if (!ped.Exists()) continue;
                if (ped == player) continue;
                if (ped.IsDead) continue;

                float distSq = Rage.Vector3.DistanceSquared(player.Position, ped.Position);
                if (distSq < nearestDistSq)
                {
                    nearestDistSq = distSq;
                    nearest = ped;
                }
            }

            return nearest;
        }

        
        public static string GetLocationLabel()
        {
            var pos = Rage.Game.LocalPlayer.Character.Position;
            string street = Rage.World.GetStreetName(pos);
            // Falls back to Los Santos when no zone is found, and to the area alone when the
            // street name is blank, so the label never starts with a comma.
            string area = Functions.GetZoneAtPosition(pos)?.RealAreaName ?? "Los Santos";

            if (string.IsNullOrWhiteSpace(street)) return area;
            return street + ", " + area;
        }
    }
}
