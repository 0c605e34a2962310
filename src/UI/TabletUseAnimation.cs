/*
 * Plays a hold animation with a tablet prop attached to the player's hand, waits a fixed intro,
 * then runs the caller's open action. Stop undoes the secondary task, the prop and the animation
 * dictionary, using fields that record what this instance set up. It runs before each new intro,
 * when an intro is cancelled and when the tablet closes. A failure along the way falls back to
 * opening the UI without the animation.
 */
using Rage;
using Rage.Native;
using System;

namespace pdComp.UI
{
    internal class TabletUseAnimation
    {
        private const string AnimationDictionaryName = "amb@world_human_clipboard@male@idle_a";
        private const string AnimationName = "idle_c";
        /// <summary>
        /// WaitForIntro clamps this to 0–3000 ms, so 750 is used as is.
        /// </summary>
        private const int OpenDelayMs = 750;

        private const string PropModelName = "prop_cs_tablet";
        /// <summary>
        /// Tried first; a numeric string is looked up as a bone id, and the names in BoneFallbacks
        /// are tried only if it fails.
        /// </summary>
        private const string PropBoneName = "60309";
        private const float PropOffsetX = 0.00f;
        private const float PropOffsetY = 0.00f;
        private const float PropOffsetZ = 0.00f;
        private const float PropPitch = 0.00f;
        private const float PropRoll = -90.00f;
        private const float PropYaw = 0.00f;

        /// <summary>
        /// Tried in this order after the primary bone; if none resolves, attaching the prop throws
        /// and the UI opens without the animation.
        /// </summary>
        private static readonly string[] BoneFallbacks =
        {
            "LeftPhHand",
            "PH_R_Hand",
            "SKEL_R_Hand",
            "IK_R_Hand"
        };

        private Rage.Object _tabletProp;
        private AnimationDictionary _dictionary;
        private bool _dictionaryLoaded;
        /// <summary>
        /// Set only after this class started the animation, so Stop clears the player's secondary
        /// task only when this class set it.
        /// </summary>
        private bool _ownsSecondaryTask;

        /// <summary>
        /// Returns true when the UI was opened and false when the open action was skipped because
        /// the continue check failed or the player became unusable. A player who is missing, dead
        /// or in a vehicle gets the UI at once with no animation. On success the prop and animation
        /// stay active until the caller calls Stop.
        /// </summary>
        public bool OpenWithIntro(System.Action openUi, System.Func<bool> shouldContinue, bool hideHudAndRadar = true)
        {
            if (openUi == null) return false;

            try
            {
                Ped player = Game.LocalPlayer.Character;
                if (!IsUsablePlayer(player))
                {
                    openUi();
                    return true;
                }

                // Clears anything left from an earlier intro before a new prop is attached.
                Stop();

                bool animationStarted = TryStartHold(player);
                if (animationStarted)
                {
                    WaitForIntro(shouldContinue, hideHudAndRadar);
                }

                // Checked even when no intro ran, so a check that turned false during setup still
                // cancels the open.
                if (shouldContinue != null && !shouldContinue())
                {
                    Stop();
                    return false;
                }

                if (!IsUsablePlayer(player))
                {
                    Stop();
                    return false;
                }

                openUi();
                return true;
            }
            catch (Exception ex)
            {
                // The catch opens the UI too, so an animation failure such as no usable hand bone
                // never blocks the tablet.
                Game.LogTrivial("[pdComp] Tablet animation failed, opening UI without it: " + ex.Message);
                Stop();
                openUi();
                return true;
            }
        }

        /// <summary>
        /// Each cleanup step has its own try so one failure does not skip the rest, and each
        /// finally resets its flag or field so a second call does nothing.
        /// </summary>
        public void Stop()
        {
            try
            {
                if (_ownsSecondaryTask)
                {
                    Ped player = Game.LocalPlayer.Character;
                    if (player != null && player.Exists())
                    {
                        player.Tasks.ClearSecondary();
                    }
                }
            }
            catch
            {
            }
            finally
            {
                _ownsSecondaryTask = false;
            }

            try
            {
                if (_tabletProp != null && _tabletProp.Exists())
                {
                    _tabletProp.Detach();
                    _tabletProp.Delete();
                }
            }
            catch
            {
            }
            finally
            {
                _tabletProp = null;
            }

            try
            {
                if (_dictionaryLoaded)
                {
                    _dictionary.Dismiss();
                }
            }
            catch
            {
            }
            finally
            {
                _dictionaryLoaded = false;
            }
        }

        private bool TryStartHold(Ped player)
        {
            _dictionary = new AnimationDictionary(AnimationDictionaryName);
            _dictionary.LoadAndWait();
            _dictionaryLoaded = true;

            AttachTabletProp(player);

            const AnimationFlags holdFlags =
                AnimationFlags.Loop |
                AnimationFlags.UpperBodyOnly |
                AnimationFlags.SecondaryTask;
            // Loop keeps the pose, UpperBodyOnly leaves the legs free, and SecondaryTask runs it
            // beside other tasks; 8.0 is the blend-in speed.
            player.Tasks.PlayAnimation(_dictionary, AnimationName, 8.0f, holdFlags);
            _ownsSecondaryTask = true;

            GameFiber.Yield();
            return true;
        }

        private void AttachTabletProp(Ped player)
        {
            Model propModel = new Model(PropModelName);
            propModel.LoadAndWait();
            _tabletProp = new Rage.Object(propModel, player.Position);
            // The model can be released once the object exists.
            try { propModel.Dismiss(); } catch { }

            try
            {
                // Collision is turned off where the native succeeds; a failure leaves collision on
                // and the attach still goes ahead.
                NativeFunction.Natives.SET_ENTITY_COLLISION(_tabletProp, false, false);
            }
            catch
            {
            }

            int boneIndex = ResolveBoneIndex(player);
            _tabletProp.AttachTo(
                player,
                boneIndex,
                new Vector3(PropOffsetX, PropOffsetY, PropOffsetZ),
                new Rotator(PropPitch, PropRoll, PropYaw));
        }

        private int ResolveBoneIndex(Ped player)
        {
            int boneIndex;
            if (TryGetBoneIndex(player, PropBoneName, out boneIndex))
            {
                return boneIndex;
            }

            foreach (string bone in BoneFallbacks)
            {
                if (TryGetBoneIndex(player, bone, out boneIndex))
                {
                    return boneIndex;
                }
            }

            throw new InvalidOperationException("No usable hand bone found for tablet prop.");
        }

        private static bool TryGetBoneIndex(Ped player, string boneName, out int index)
        {
            index = -1;
            if (player == null || !player.Exists() || string.IsNullOrWhiteSpace(boneName))
            {
                return false;
            }

            int numericBone;
            if (int.TryParse(boneName, out numericBone))
            {
                try
                {
                    // A numeric name is cast through ushort to a bone id; an index below zero or
                    // an exception counts as not found.
                    index = player.GetBoneIndex((PedBoneId)(ushort)numericBone);
                    return index >= 0;
                }
                catch
                {
                    return false;
                }
            }

            try
            {
                index = player.GetBoneIndex(boneName);
                return index >= 0;
            }
            catch
            {
                return false;
            }
        }

        private void WaitForIntro(Func<bool> shouldContinue, bool hideHudAndRadar)
        {
            // With 750 the loop runs about 750 ms of frames, calling InputLock.Apply each frame
            // and returning early once the continue check fails.
            int delay = Math.Max(0, Math.Min(3000, OpenDelayMs));
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(delay);
            while (DateTime.UtcNow < deadline)
            {
                if (shouldContinue != null && !shouldContinue())
                {
                    return;
                }

                Input.InputLock.Apply(hideHudAndRadar);
                GameFiber.Yield();
            }
        }

        private static bool IsUsablePlayer(Ped player)
        {
            // Existing, alive and on foot; the same test decides both skipping the animation and
            // cancelling after the intro.
            return player != null && player.Exists() && !player.IsDead && !player.IsInAnyVehicle(false);
        }
    }
}
