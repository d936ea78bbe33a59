/*
 * Shares the host's day state with clients for display. On the host, Broadcast writes a versioned
 * payload from ScalingState to every connected client except the host's own id, one named message
 * each. On a client, Receive reads the same fields in the same order and drops messages that are
 * not from the server, carry another version or hold out-of-range numbers. Anything else is copied
 * into ScalingState, and its Serial is bumped. EnsureRegistered attaches Receive once per
 * CustomMessagingManager, and Runner calls it every half second while also refreshing RealSize
 * once the ship has landed.
 */
using System;
using BepInEx;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace SizeScaling
{
    // Display share, host -> client: a named message carrying the multipliers and the size.
    // Values only, and the receiver range-checks every number, because the host's values reach
    // the overlay.
    internal static class Net
    {
        /// <summary>
        /// Both ends must use this exact name, because the messaging manager routes handlers by it.
        /// </summary>
        internal const string StateMsg = "talvotor.sizescaling.state";
        /// <summary>
        /// Change this whenever the write order in Broadcast changes, since Receive drops any other
        /// version before reading further.
        /// </summary>
        private const byte PayloadVersion = 1;
        /// <summary>
        /// Three strings of at most 96 chars at two bytes each, plus the scalars, stay far below
        /// the writer's 2048-byte cap.
        /// </summary>
        private const int MaxString = 96;

        /// <summary>
        /// This is compared by reference: when the singleton's messaging manager is a different
        /// instance, the handler is registered on the new one.
        /// </summary>
        private static CustomMessagingManager _registeredOn;
        /// <summary>
        /// This counts for the whole process and is never reset; only the first three drops are
        /// logged.
        /// </summary>
        private static int _badMessages;

        internal static void EnsureRegistered()
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || nm.CustomMessagingManager == null || _registeredOn == nm.CustomMessagingManager) return;
            _registeredOn = nm.CustomMessagingManager;
            // Runner calls this every 0.5 s; register once per manager.
            nm.CustomMessagingManager.RegisterNamedMessageHandler(StateMsg, Receive);
        }

        private static void Receive(ulong sender, FastBufferReader reader)
        {
            try
            {
                var nm = NetworkManager.Singleton;
                // Only a client accepts, and only from the server's id; the host drops anything
                // sent to it.
                if (nm == null || nm.IsServer || sender != NetworkManager.ServerClientId) return;
                // ReadValueSafe throws when the buffer is too short, and the catch below counts
                // that as a bad message.
                reader.ReadValueSafe(out byte ver);
                if (ver != PayloadVersion) return;
                reader.ReadValueSafe(out bool valid);
                reader.ReadValueSafe(out int levelId);
                // The false argument means two bytes per char, matching the writer's default in
                // Broadcast.
                reader.ReadValueSafe(out string planet, false);
                reader.ReadValueSafe(out string interior, false);
                reader.ReadValueSafe(out string note, false);
                reader.ReadValueSafe(out float size);
                reader.ReadValueSafe(out float lllSize);
                reader.ReadValueSafe(out float refSize);
                reader.ReadValueSafe(out float scrapCount);
                reader.ReadValueSafe(out float scrapValue);
                reader.ReadValueSafe(out float insidePower);
                reader.ReadValueSafe(out float outsidePower);
                reader.ReadValueSafe(out float traps);
                reader.ReadValueSafe(out float spawnRate);

                // All numbers are checked before anything is stored, so a rejected message leaves
                // ScalingState untouched. Sizes may be 0, but a multiplier of 0 or NaN is
                // rejected.
                if (!Finite(size) || !Finite(lllSize) || !Finite(refSize)
                    || !Mult(scrapCount) || !Mult(scrapValue) || !Mult(insidePower)
                    || !Mult(outsidePower) || !Mult(traps) || !Mult(spawnRate))
                {
                    Bad("values out of range"); return;
                }

                // An invalid-day message still has to pass the range checks above before it clears
                // the state.
                if (!valid) { ScalingState.Clear(); return; }
                ScalingState.Valid = true;
                ScalingState.Planet = Trim(planet);
                ScalingState.LevelId = levelId;
                ScalingState.Interior = Trim(interior);
                ScalingState.Note = Trim(note);
                ScalingState.Size = size;
                ScalingState.LllSize = lllSize;
                ScalingState.RefSize = refSize;
                ScalingState.ScrapCount = scrapCount;
                ScalingState.ScrapValue = scrapValue;
                ScalingState.InsidePower = insidePower;
                ScalingState.OutsidePower = outsidePower;
                ScalingState.Traps = traps;
                ScalingState.SpawnRate = spawnRate;
                ScalingState.Serial++;
                Plugin.Log.LogInfo("SizeScaling: host's day info received: " + ScalingState.Planet + " / " + ScalingState.Interior
                    + " size " + SizeMath.F2(size) + (ScalingState.AnyMultiplier() ? " (multipliers active)" : " (no multipliers)"));
            }
            catch (Exception e)
            {
                Bad(e.GetType().Name);
            }
        }

        private static void Bad(string why)
        {
            _badMessages++;
            if (_badMessages <= 3)
                Plugin.Log.LogWarning("SizeScaling: dropped a malformed day info message from the host (" + why + ")");
        }

        // Range checks for values written by the host; these keep the overlay sane.
        private static bool Finite(float f) => !float.IsNaN(f) && !float.IsInfinity(f) && f >= 0f && f < 1000f;
        private static bool Mult(float f) => !float.IsNaN(f) && !float.IsInfinity(f) && f > 0f && f <= 100f;

        private static string Trim(string s)
        {
            if (s == null) return "";
            // This cuts at 96 UTF-16 code units, and Broadcast applies the same cut before
            // writing.
            return s.Length <= MaxString ? s : s.Substring(0, MaxString);
        }

        // Host: sends the current state to every connected client but itself.
        internal static void Broadcast()
        {
            try
            {
                var nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsServer || nm.CustomMessagingManager == null) return;
                EnsureRegistered();
                foreach (ulong id in nm.ConnectedClientsIds)
                {
                    if (id == NetworkManager.ServerClientId) continue;
                    // Each client gets its own writer, which starts at 256 bytes, grows to at most
                    // 2048 and is released by the using block.
                    using (var w = new FastBufferWriter(256, Allocator.Temp, 2048))
                    {
                        byte ver = PayloadVersion;
                        w.WriteValueSafe(in ver);
                        // From here down, the field order is the wire layout, and Receive reads in
                        // exactly this order.
                        w.WriteValueSafe(in ScalingState.Valid);
                        w.WriteValueSafe(in ScalingState.LevelId);
                        w.WriteValueSafe(Trim(ScalingState.Planet));
                        w.WriteValueSafe(Trim(ScalingState.Interior));
                        w.WriteValueSafe(Trim(ScalingState.Note));
                        w.WriteValueSafe(in ScalingState.Size);
                        w.WriteValueSafe(in ScalingState.LllSize);
                        w.WriteValueSafe(in ScalingState.RefSize);
                        w.WriteValueSafe(in ScalingState.ScrapCount);
                        w.WriteValueSafe(in ScalingState.ScrapValue);
                        w.WriteValueSafe(in ScalingState.InsidePower);
                        w.WriteValueSafe(in ScalingState.OutsidePower);
                        w.WriteValueSafe(in ScalingState.Traps);
                        w.WriteValueSafe(in ScalingState.SpawnRate);
                        nm.CustomMessagingManager.SendNamedMessage(StateMsg, id, w, NetworkDelivery.Reliable);
                    }
                }
            }
            catch (Exception e) { Guard.Fail("client share", e); }
        }
    }

    // A separate MonoBehaviour (not Plugin.Update) with its own error budget, so a failing
    // measurement stops itself after ten errors.
    internal class Runner : MonoBehaviour
    {
        /// <summary>
        /// This is the next unscaled time at which Update does work. Unscaled time keeps a changed
        /// timeScale from altering the half-second tick.
        /// </summary>
        private float _next;
        private int _errors;

        private void Update()
        {
            // After ten caught exceptions, this component stops working for the rest of its life.
            if (_errors >= 10 || Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.5f;
            try
            {
                var nm = NetworkManager.Singleton;
                // Registration is retried every tick, so a session started after load still gets
                // the handler.
                if (nm != null && nm.IsListening) Net.EnsureRegistered();
                var round = StartOfRound.Instance;
                // Refresh returns early once the current dungeon is measured, so calling it twice
                // a second costs only that check.
                if (round != null && !round.inShipPhase && round.shipHasLanded) RealSize.Refresh();
            }
            catch (Exception e)
            {
                _errors++;
                Plugin.Log.LogWarning("SizeScaling runner error " + _errors + "/10: " + e.Message);
            }
        }
    }
}
