/*
 * Plays interface sound cues: each PdSound value maps to a frontend game sound, and Play checks
 * the configuration flags and a per-cue cooldown before firing it. Configure swaps in new
 * settings, clears the cooldown history and the one-time failure warnings, drops the cached WAV
 * player and locates the citation print file again. The CitationPrinted cue first tries that WAV
 * through a SoundPlayer and falls back to its native sound if the file is missing or playback
 * throws. All state is static and shared by every caller.
 */
using Rage;
using Rage.Native;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using pdComp.Config;

namespace pdComp.UI.Audio
{
    internal static class SoundService
    {
        /// <summary>
        /// Minimum gap between two plays of the same non-alert cue, so a ButtonClick at 0 ms blocks
        /// another until 80 ms have passed.
        /// </summary>
        private const int DefaultCooldownMs = 80;
        /// <summary>
        /// Longer gap for entries flagged as alerts, so a repeated Alert or WarrantHit sounds at
        /// most once every 750 ms.
        /// </summary>
        private const int AlertCooldownMs = 750;

        /// <summary>
        /// Each entry pairs a sound name with its sound set for PLAY_SOUND_FRONTEND. The third
        /// argument marks alert entries, which use the longer cooldown and obey EnableAlertSounds.
        /// Several cues share a native sound, but cooldowns are kept per PdSound key.
        /// </summary>
        private static readonly Dictionary<PdSound, NativeSound> Sounds = new Dictionary<PdSound, NativeSound>
        {
            [PdSound.Startup] = new NativeSound("SELECT", "HUD_FRONTEND_DEFAULT_SOUNDSET"),
            [PdSound.WindowOpen] = new NativeSound("SELECT", "HUD_FRONTEND_DEFAULT_SOUNDSET"),
            [PdSound.WindowClose] = new NativeSound("BACK", "HUD_FRONTEND_DEFAULT_SOUNDSET"),
            [PdSound.WindowMinimize] = new NativeSound("NAV_UP_DOWN", "HUD_FRONTEND_DEFAULT_SOUNDSET"),
            [PdSound.WindowRestore] = new NativeSound("SELECT", "HUD_FRONTEND_DEFAULT_SOUNDSET"),
            [PdSound.WindowSnap] = new NativeSound("NAV_LEFT_RIGHT", "HUD_FRONTEND_DEFAULT_SOUNDSET"),
            [PdSound.ButtonClick] = new NativeSound("SELECT", "HUD_FRONTEND_DEFAULT_SOUNDSET"),
            [PdSound.ButtonBack] = new NativeSound("BACK", "HUD_FRONTEND_DEFAULT_SOUNDSET"),
            [PdSound.TextInputOpen] = new NativeSound("SELECT", "HUD_FRONTEND_DEFAULT_SOUNDSET"),
            [PdSound.TextInputSubmit] = new NativeSound("SELECT", "HUD_FRONTEND_DEFAULT_SOUNDSET"),
            [PdSound.TextInputCancel] = new NativeSound("CANCEL", "HUD_FRONTEND_DEFAULT_SOUNDSET"),
            [PdSound.LookupHit] = new NativeSound("SELECT", "HUD_FRONTEND_DEFAULT_SOUNDSET"),
            [PdSound.ReportFiled] = new NativeSound("CHECKPOINT_NORMAL", "HUD_MINI_GAME_SOUNDSET"),
            [PdSound.CitationPrinted] = new NativeSound("CHECKPOINT_NORMAL", "HUD_MINI_GAME_SOUNDSET"),
            [PdSound.Notification] = new NativeSound("NAV_UP_DOWN", "HUD_FRONTEND_DEFAULT_SOUNDSET"),
            [PdSound.Error] = new NativeSound("ERROR", "HUD_FRONTEND_DEFAULT_SOUNDSET", true),
            [PdSound.Denied] = new NativeSound("ERROR", "HUD_FRONTEND_DEFAULT_SOUNDSET", true),
            [PdSound.Alert] = new NativeSound("CONFIRM_BEEP", "HUD_MINI_GAME_SOUNDSET", true),
            [PdSound.BoloHit] = new NativeSound("CONFIRM_BEEP", "HUD_MINI_GAME_SOUNDSET", true),
            [PdSound.WarrantHit] = new NativeSound("ERROR", "HUD_FRONTEND_DEFAULT_SOUNDSET", true)
        };

        /// <summary>
        /// UTC time of the last accepted play for each cue. It is written before playback is
        /// attempted, so a failed play still starts the cooldown.
        /// </summary>
        private static readonly Dictionary<PdSound, DateTime> LastPlayed = new Dictionary<PdSound, DateTime>();
        /// <summary>
        /// Starts with default settings so CanPlay and Play work before Configure runs.
        /// </summary>
        private static PluginConfig _config = new PluginConfig();
        /// <summary>
        /// These flags limit native and WAV failures to one log line each until Configure resets
        /// them.
        /// </summary>
        private static bool _warnedNativeFailure;
        private static bool _warnedCustomFailure;
        /// <summary>
        /// Created on first use and discarded by Configure, so a newly resolved path takes effect.
        /// </summary>
        private static SoundPlayer _citationPrintPlayer;
        private static string _citationPrintPath;

        private struct NativeSound
        {
            public readonly string Name;
            public readonly string SoundSet;
            public readonly bool IsAlert;

            public NativeSound(string name, string soundSet, bool isAlert = false)
            {
                Name = name;
                SoundSet = soundSet;
                IsAlert = isAlert;
            }
        }

        public static void Configure(PluginConfig config)
        {
            _config = config ?? new PluginConfig();
            LastPlayed.Clear();
            _warnedNativeFailure = false;
            _warnedCustomFailure = false;
            _citationPrintPlayer = null;
            _citationPrintPath = ResolveAssetPath("citation_print.wav");
        }

        /// <summary>
        /// Checks, in order, the master sound switch, the alert switch for alert entries and the
        /// cooldown. It does not record a play, so calling it alone never starts a cooldown.
        /// </summary>
        public static bool CanPlay(PdSound sound)
        {
            if (_config == null || !_config.EnableSounds)
                return false;

            NativeSound info = Resolve(sound);
            if (info.IsAlert && !_config.EnableAlertSounds)
                return false;

            return !IsThrottled(sound, info.IsAlert ? AlertCooldownMs : DefaultCooldownMs);
        }

        public static void Play(PdSound sound)
        {
            if (!CanPlay(sound))
                return;

            NativeSound info = Resolve(sound);
            // Recorded before either the custom or the native attempt, so the cooldown applies
            // whichever path plays and even when both fail.
            MarkPlayed(sound);
            if (TryPlayCustom(sound))
                return;

            try
            {
                NativeFunction.Natives.PLAY_SOUND_FRONTEND(-1, info.Name, info.SoundSet, false);
            }
            catch (Exception ex)
            {
                // Only the first exception after Configure is logged. Later calls still try the
                // native and fail silently.
                if (_warnedNativeFailure)
                    return;
                _warnedNativeFailure = true;
                Game.LogTrivial("[pdComp] Sound playback disabled after native failure: " + ex.Message);
            }
        }

        /// <summary>
        /// Behaves exactly like Play. Alert gating comes from the entry's IsAlert flag, not from
        /// which method is called.
        /// </summary>
        public static void PlayAlert(PdSound sound)
        {
            Play(sound);
        }

        private static NativeSound Resolve(PdSound sound)
        {
            NativeSound result;
            // Unmapped values fall back to the ButtonClick entry, so they play a plain select and
            // use the short cooldown.
            return Sounds.TryGetValue(sound, out result) ? result : Sounds[PdSound.ButtonClick];
        }

        /// <summary>
        /// Returns true only when the citation WAV was handed to SoundPlayer.Play, which plays
        /// asynchronously. Any other cue, a missing file or an exception returns false, so Play
        /// uses the native sound instead.
        /// </summary>
        private static bool TryPlayCustom(PdSound sound)
        {
            if (sound != PdSound.CitationPrinted)
                return false;
            // The path can be empty only before Configure has run, because ResolveAssetPath never
            // returns null.
            if (string.IsNullOrWhiteSpace(_citationPrintPath))
                _citationPrintPath = ResolveAssetPath("citation_print.wav");
            if (string.IsNullOrWhiteSpace(_citationPrintPath) || !File.Exists(_citationPrintPath))
                return false;

            try
            {
                if (_citationPrintPlayer == null)
                    _citationPrintPlayer = new SoundPlayer(_citationPrintPath);
                _citationPrintPlayer.Play();
                return true;
            }
            catch (Exception ex)
            {
                if (!_warnedCustomFailure)
                {
                    _warnedCustomFailure = true;
                    Game.LogTrivial("[pdComp] Citation print sound failed (" + _citationPrintPath + "); falling back to native sound: " + ex.Message);
                }
                return false;
            }
        }

        private static string ResolveAssetPath(string fileName)
        {
            // FirstOrDefault stops at the first candidate that exists. If none exists, the
            // Plugins-relative path is returned anyway and the File.Exists check in TryPlayCustom
            // rejects it.
            return CandidateAssetPaths(fileName).FirstOrDefault(File.Exists)
                ?? Path.Combine("Plugins", "LSPDFR", "pdComp", "assets", fileName);
        }

        private static IEnumerable<string> CandidateAssetPaths(string fileName)
        {
            // An empty name yields no candidates, so ResolveAssetPath returns its fallback path.
            if (string.IsNullOrWhiteSpace(fileName))
                yield break;

            string baseDir = AppDomain.CurrentDomain.BaseDirectory ?? string.Empty;
            string cwd = Directory.GetCurrentDirectory() ?? string.Empty;

            // Candidates are tried in this order: relative to the working directory, then under
            // the process base directory, then explicit working-directory paths.
            yield return Path.Combine("Plugins", "LSPDFR", "pdComp", "assets", fileName);
            yield return Path.Combine(baseDir, "pdComp", "assets", fileName);
            yield return Path.Combine(baseDir, "assets", fileName);
            yield return Path.Combine(cwd, "Plugins", "LSPDFR", "pdComp", "assets", fileName);
            yield return Path.Combine(cwd, "pdComp", "assets", fileName);
        }

        private static bool IsThrottled(PdSound sound, int cooldownMs)
        {
            DateTime last;
            if (!LastPlayed.TryGetValue(sound, out last))
                return false;
            // A cue never played is never throttled. With an 80 ms cooldown, a replay 50 ms after
            // the last one is blocked and one 80 ms after it is allowed.
            return (DateTime.UtcNow - last).TotalMilliseconds < cooldownMs;
        }

        private static void MarkPlayed(PdSound sound)
        {
            LastPlayed[sound] = DateTime.UtcNow;
        }
    }
}
