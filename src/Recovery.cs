using System;
using HarmonyLib;
using Steamworks;
using Steamworks.Data;
using Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace SteadyCrew;

/// Revives dead players in place of the in-game revive and resets what still reads as dead.
internal static class Recovery
{
    /// <summary>
    /// Writes a field found by name anywhere in the type's hierarchy. A missing field, a value that
    /// neither fits nor converts, or any exception leaves the target unchanged, with nothing
    /// logged. A null value is passed through as is.
    /// </summary>
    static void Set(object target, string field, object value)
    {
        try
        {
            // Search the whole hierarchy. Nothing dumps the log when a field is missing,
            // so a name is checked against a real install before it is relied on.
            var fi = AccessTools.Field(target.GetType(), field);
            if (fi == null)
            {
                return;
            }
            if (value != null && !fi.FieldType.IsInstanceOfType(value))
            {
                // Numeric game state must take what it is told rather than be left unchanged.
                if (!(value is IConvertible) || !typeof(IConvertible).IsAssignableFrom(fi.FieldType))
                {
                    return;
                }
                // Example: the int 0 given for a float field is stored as 0f. A conversion that
                // throws, such as an out-of-range value, ends in the catch below and changes
                // nothing.
                value = Convert.ChangeType(value, fi.FieldType);
            }
            fi.SetValue(target, value);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Invokes a method by name, only when its parameter count matches the arguments given. An
    /// exception from the lookup or from the method itself is swallowed, so a step that fails
    /// part-way is not reported.
    /// </summary>
    static void Call(object target, string method, params object[] args)
    {
        try
        {
            // An overload with another argument count is skipped instead of being invoked with the wrong arguments.
            var mi = AccessTools.Method(target.GetType(), method);
            if (mi != null && mi.GetParameters().Length == args.Length)
            {
                mi.Invoke(target, args);
            }
        }
        catch (Exception)
        {
        }
    }

    /// Brings dead players back up in place of the in-game revive, and cleans up what still reads as dead afterwards.
    public static void FinishRevive()
    {
        var sor = StartOfRound.Instance;

        // Cleared before the per-player loop and again at the end, so it reads false while the
        // revives run and after them.
        sor.allPlayersDead = false;

        // Each player is revived inside its own try, so one failing player does not stop the rest;
        // the error is logged with the slot index.
        for (var i = 0; i < sor.allPlayerScripts.Length; i++)
        {
            try
            {
                ReviveOne(sor, i);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("manual revive of player " + i + ": " + e);
            }
        }

        // Only the local player gets these resets, on whichever peer runs this.
        var lp = GameNetworkManager.Instance.localPlayerController;
        if (lp != null)
        {
            Set(lp, "bleedingHeavily", false);
            Set(lp, "criticallyInjured", false);
            try
            {
                if (lp.playerBodyAnimator != null)
                {
                    lp.playerBodyAnimator.SetBool("Limp", false);
                }
            }
            catch (Exception)
            {
            }
            // The health HUD is redrawn here; otherwise it keeps showing the old health until the next hit.
            lp.health = 100;
            try
            {
                HUDManager.Instance.UpdateHealthUI(100, false);
            }
            catch (Exception)
            {
            }
            Set(lp, "spectatedPlayerScript", null);
            // Dying turns whole-sound low-passing on in the spectator HUD; reviving out of spectator must undo it or the player hears a muffled world.
            try
            {
                HUDManager.Instance.audioListenerLowPass.enabled = false;
            }
            catch (Exception)
            {
            }
            Call(sor, "SetSpectateCameraToGameOverMode", false, lp);
        }

        // Ragdolls and dead-body markers of the players revived just now would otherwise stay; the game cleans them up only when its own revive runs.
        try
        {
            foreach (var r in UnityEngine.Object.FindObjectsOfType<RagdollGrabbableObject>())
            {
                // Only the server removes ragdolls, and never one that someone is holding. A
                // spawned ragdoll is despawned with its object destroyed; one that was never
                // spawned is destroyed locally.
                if (!r.isHeld && sor.IsServer)
                {
                    if (r.NetworkObject.IsSpawned)
                    {
                        r.NetworkObject.Despawn(true);
                    }
                    else
                    {
                        UnityEngine.Object.Destroy(r.gameObject);
                    }
                }
            }
            // Passing true also finds inactive bodies. These are destroyed locally on every peer,
            // server or not.
            foreach (var d in UnityEngine.Object.FindObjectsOfType<DeadBodyInfo>(true))
            {
                UnityEngine.Object.Destroy(d.gameObject);
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("manual revive cleanup: " + e);
        }

        // Example: with connectedPlayersAmount at 3, livingPlayers becomes 4.
        sor.livingPlayers = sor.connectedPlayersAmount + 1;
        sor.allPlayersDead = false;

        Call(sor, "UpdatePlayerVoiceEffects");
        Call(sor, "ResetMiscValues");
    }

    /// The wiped player state behind the in-game revive (StartOfRound.ReviveDeadPlayersObjects), without its targeted RPCs and without the ship-landing requirement. Controlled players that are alive only get the common reset.
    static void ReviveOne(StartOfRound sor, int i)
    {
        var p = sor.allPlayerScripts[i];
        // A slot that is neither dead nor controlled is left exactly as it is.
        if (!p.isPlayerDead && !p.isPlayerControlled)
        {
            return;
        }

        Set(p, "isClimbingLadder", false);
        Set(p, "clampLooking", false);
        Set(p, "inVehicleAnimation", false);
        Set(p, "disableMoveInput", false);
        Call(p, "ResetZAndXRotation");
        try
        {
            p.thisController.enabled = true;
        }
        catch (Exception)
        {
        }
        p.health = 100;
        Set(p, "hasBeenCriticallyInjured", false);
        Set(p, "disableLookInput", false);
        Set(p, "disableInteract", false);
        try
        {
            p.nightVisionRadar.enabled = false;
        }
        catch (Exception)
        {
        }

        // Everything in this block runs only for a player who was dead.
        if (p.isPlayerDead)
        {
            p.isPlayerDead = false;
            Set(p, "enemyWaitingForBodyRagdoll", null);
            p.isPlayerControlled = true;
            // The revived player starts inside the ship.
            p.isInElevator = true;
            p.isInHangarShipRoom = true;
            p.isInsideFactory = false;
            Set(p, "parentedToElevatorLastFrame", false);
            Set(p, "overrideGameOverSpectatePivot", null);
            Call(sor, "SetPlayerObjectExtrapolate", false);
            try
            {
                // The spawn position for slot i comes from the game's own method through
                // reflection. If the lookup or the call fails, the player stays where they were
                // and the rest of the revive still runs.
                p.TeleportPlayer((Vector3)AccessTools.Method(typeof(StartOfRound), "GetPlayerSpawnPosition").Invoke(sor, new object[] { i, false }), false, 0f, false, true);
            }
            catch (Exception)
            {
            }
            Set(p, "setPositionOfDeadPlayer", false);

            try
            {
                p.DisablePlayerModel(sor.allPlayerObjects[i], true, true);
            }
            catch (Exception)
            {
            }
            try
            {
                p.helmetLight.enabled = false;
            }
            catch (Exception)
            {
            }
            Call(p, "Crouch", false);
            Set(p, "criticallyInjured", false);
            try
            {
                if (p.playerBodyAnimator != null)
                {
                    p.playerBodyAnimator.SetBool("Limp", false);
                }
            }
            catch (Exception)
            {
            }
            Set(p, "bleedingHeavily", false);
            Set(p, "activatingItem", false);
            Set(p, "twoHanded", false);
            Set(p, "inShockingMinigame", false);
            Set(p, "inSpecialInteractAnimation", false);
            Set(p, "freeRotationInInteractAnimation", false);
            Set(p, "disableSyncInAnimation", false);
            Set(p, "inAnimationWithEnemy", null);
            Set(p, "holdingWalkieTalkie", false);
            Set(p, "speakingToWalkieTalkie", false);
            // Sinking (e.g. into quicksand) and its sound are undone, or the revived player keeps sinking.
            Set(p, "isSinking", false);
            Set(p, "isUnderwater", false);
            Set(p, "sinkingValue", 0f);
            try
            {
                p.statusEffectAudio.Stop();
            }
            catch (Exception)
            {
            }
            Call(p, "DisableJetpackControlsLocally");
            // The player's dot on the map radar shows them as dead until this is cleared.
            try
            {
                p.mapRadarDotAnimator.SetBool("dead", false);
            }
            catch (Exception)
            {
            }

            Set(p, "externalForceAutoFade", Vector3.zero);
            Set(p, "carryWeight", 1f);

            // Only the owner's HUD shows the death.
            if (p.IsOwner)
            {
                try
                {
                    var hud = HUDManager.Instance;
                    Call(hud, "SetCracksOnVisor", 100f);
                    hud.gasHelmetAnimator.SetBool("gasEmitting", false);
                    Set(p, "hasBegunSpectating", false);
                    hud.RemoveSpectateUI();
                    hud.gameOverAnimator.SetTrigger("revive");
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("manual revive HUD: " + e);
                }
                Set(p, "hinderedMultiplier", 1f);
                Set(p, "isMovementHindered", 0);
                Set(p, "sourcesCausingSinking", 0);
                // The carried weight was reset above; the others are told.
                Call(sor, "SendChangedWeightEvent");
                // Back to the ship's reverb preset.
                try
                {
                    p.reverbPreset = sor.shipReverb;
                }
                catch (Exception)
                {
                }
            }
        }

        // Pitch, ringing and muffling are sound state left over from dying; a revived client would keep them.
        Set(p, "voiceMuffledByEnemy", false);
        try
        {
            var sound = SoundManager.Instance;
            sound.earsRingingTimer = 0f;
            // The index is checked against the array, so a slot beyond its end only gets its pitch
            // set.
            if (i < sound.playerVoicePitchTargets.Length)
            {
                sound.playerVoicePitchTargets[i] = 1f;
            }
            sound.SetPlayerPitch(1f, i);
        }
        catch (Exception)
        {
        }
    }
}
