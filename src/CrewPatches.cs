/*
 * Lets the game run with a player pool larger than its fixed four and keeps hosts and joining
 * clients on the same pool. Apply registers prefixes and postfixes around scene population,
 * per-player arrays, the teleporter, physics regions and the Steam lobby and connection handshake,
 * and adds transpilers to methods that hold a literal four. Those transpilers turn a counting four
 * into a call to a Crew member, reroute mixer SetFloat calls to Voice and send the ragdoll tag
 * Format call to Crew.RagdollTag. The host stores Crew.Token in the lobby data, each client
 * appends its token to the connection payload, and the approval postfix refuses a client whose
 * token differs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Steamworks.Data;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;

namespace SteadyCrew
{
    // The patches that grow and verify the pool. Prefixes and postfixes
    // come from the top level; the methods that hold the fixed count of
    // four are rewritten where they stand.
    internal static class CrewPatches
    {
        /// <summary>
        /// Me is the class whose methods are named by string in every Plugin.Patch call below, so
        /// renaming a patch method here means changing the string too.
        /// </summary>
        private static readonly Type Me = typeof(CrewPatches);
        /// <summary>
        /// the MethodInfos below are resolved once and used as call targets by the transpilers;
        /// SlotsGetter is the getter of Crew.Slots, so a literal four becomes a read of that
        /// property.
        /// </summary>
        private static readonly MethodInfo SlotsGetter = AccessTools.PropertyGetter(typeof(Crew), "Slots");
        private static readonly MethodInfo ApprovalLimit = AccessTools.Method(typeof(Crew), "ApprovalLimit");
        private static readonly MethodInfo LobbyCap = AccessTools.Method(typeof(Crew), "LobbyCap");
        /// <summary>
        /// only the SetFloat(string, float) overload is matched; the rewritten call keeps the stack
        /// it had, so the shim receives the mixer, the name and the value in that order and must
        /// leave what SetFloat returned.
        /// </summary>
        private static readonly MethodInfo MixerSetFloat = AccessTools.Method(
            typeof(AudioMixer), "SetFloat", new Type[] { typeof(string), typeof(float) });
        private static readonly MethodInfo MixerShim = AccessTools.Method(typeof(Voice), "SetFloat");
        private static readonly MethodInfo RagdollTag = AccessTools.Method(typeof(Crew), "RagdollTag");
        /// <summary>
        /// the single-argument string.Format overload; the ragdoll rewrite keeps its stack, so
        /// Crew.RagdollTag receives the format string and the boxed argument.
        /// </summary>
        private static readonly MethodInfo FormatOne = AccessTools.Method(
            typeof(string), "Format", new Type[] { typeof(string), typeof(object) });

        // ---- install ---------------------------------------------

        public static void Apply()
        {
            // grow the pool before the scene objects are populated, verify it after
            Plugin.Patch(Plugin.M(typeof(NetworkSceneManager), "PopulateScenePlacedObjects"),
                Me, "PopulatePrefix", "PopulatePostfix");

            // each Fours call looks the type up by name at run time and gives the named method the
            // T_Slots transpiler.
            Fours("StartOfRound", "OnClientConnect");
            Fours("StartOfRound", "SyncShipUnlockablesServerRpc");
            Fours("StartOfRound", "SyncShipUnlockablesClientRpc");

            Fours("GameNetcodeStuff.PlayerControllerB", "SendNewPlayerValuesServerRpc");

            // monster targeting walks the players by the fixed count
            Fours("EnemyAI", "GetClosestPlayer");
            Fours("EnemyAI", "GetAllPlayersInLineOfSight");
            Fours("CaveDwellerAI", "GetAllPlayerBodiesInLineOfSight");
            Fours("BushWolfEnemy", "GetClosestPlayerToNest");
            Fours("SpringManAI", "Update");
            Fours("DressGirlAI", "ChoosePlayerToHaunt");

            // enemy Start methods size their lists to the fixed count
            Fours("ButlerEnemyAI", "Start");
            Fours("ForestGiantAI", "Start");
            Fours("CrawlerAI", "Start");
            Fours("BlobAI", "Start");

            // Type.EmptyTypes selects the parameterless overload of SyncAllPlayerLevelsServerRpc.
            Plugin.Patch(AccessTools.Method(typeof(HUDManager), "SyncAllPlayerLevelsServerRpc",
                Type.EmptyTypes, null), Me, null, null, "T_Slots");

            // the per-player arrays are brought to the pool's size as these start
            Plugin.Patch(Plugin.M(typeof(SoundManager), "Start"), Me, null, "ArraysPostfix");
            // both array hooks run the same Crew.SyncArrays; on StartOfRound it runs before
            // Start's body, on SoundManager after it.
            Plugin.Patch(Plugin.M(typeof(StartOfRound), "Start"), Me, "ArraysPrefix");

            // the teleporter keeps a fixed-size array of players
            Plugin.Patch(Plugin.M(typeof(ShipTeleporter), "Awake"), Me, null, "TeleporterPostfix");

            // voice effects and pitch write per-player mixer parameters; they go
            // through the shim in Voice
            Plugin.Patch(Plugin.M(typeof(SoundManager), "SetPlayerVoiceFilters"), Me, null, null, "T_Mixer");
            Plugin.Patch(Plugin.M(typeof(SoundManager), "SetPlayerPitch"), Me, null, null, "T_Mixer");

            // the tag on a player ragdoll is built with "PlayerRagdoll{0}"
            Plugin.Patch(Plugin.M(typeof(DeadBodyInfo), "Start"), Me, null, null, "T_RagdollTag");

            // a prefix that can skip the vanilla method; see PhysicsRegionPrefix.
            Plugin.Patch(Plugin.M(typeof(PlayerPhysicsRegion), "OnTriggerStay"), Me, "PhysicsRegionPrefix");

            // the Steam lobby and the join handshake
            Plugin.Patch(Plugin.M(typeof(Steamworks.SteamMatchmaking), "CreateLobbyAsync"), Me, "CreateLobbyPrefix");
            Plugin.Patch(Plugin.M(typeof(GameNetworkManager), "SteamMatchmaking_OnLobbyCreated"), Me, null, "LobbyCreatedPostfix");
            Plugin.Patch(Plugin.M(typeof(GameNetworkManager), "LobbyDataIsJoinable"), Me, null, null, "T_Lobby");
            Plugin.Patch(Plugin.M(typeof(GameNetworkManager), "SetConnectionDataBeforeConnecting"), Me, null, "ConnectionDataPostfix");
            // the transpiler puts Crew.ApprovalLimit in place of the count, and the postfix then
            // checks the token on the vanilla result.
            Plugin.Patch(Plugin.M(typeof(GameNetworkManager), "ConnectionApproval"), Me, null, "ApprovalPostfix", "T_Approval");
        }

        /// <summary>
        /// Harmony binds sceneToFilterBy by name to the original's parameter; a failure is logged
        /// and the original still populates the scene.
        /// </summary>
        private static void PopulatePrefix(Scene sceneToFilterBy)
        {
            try { Crew.OnPopulate(sceneToFilterBy); }
            catch (Exception e) { Plugin.Log.LogError("growing the player pool failed: " + e); }
        }

        /// <summary>
        /// the three underscores make Harmony inject the instance's private ScenePlacedObjects
        /// field, which Crew.VerifyRegistered reads after population.
        /// </summary>
        private static void PopulatePostfix(Scene sceneToFilterBy,
            Dictionary<uint, Dictionary<int, NetworkObject>> ___ScenePlacedObjects)
        {
            try { Crew.VerifyRegistered(sceneToFilterBy, ___ScenePlacedObjects); }
            catch (Exception e) { Plugin.Log.LogError("checking the player pool failed: " + e); }
        }

        /// <summary>
        /// Guarded keeps a failure in SyncArrays from breaking either Start method.
        /// </summary>
        private static void ArraysPrefix() { Guarded(Crew.SyncArrays); }
        private static void ArraysPostfix() { Guarded(Crew.SyncArrays); }

        /// <summary>
        /// the field is passed by ref, so the array returned by Crew.Grow replaces the teleporter's
        /// own field.
        /// </summary>
        private static void TeleporterPostfix(ShipTeleporter __instance, ref int[] ___playersBeingTeleported)
        {
            try { ___playersBeingTeleported = Crew.Grow(___playersBeingTeleported, Crew.Slots, -1); }
            catch (Exception e) { Plugin.Log.LogError("ShipTeleporter: " + e); }
        }

        /// <summary>
        /// the whole exception text is logged and swallowed.
        /// </summary>
        private static void Guarded(Action a)
        {
            try { a(); } catch (Exception e) { Plugin.Log.LogError(e.ToString()); }
        }

        // a ragdoll of a player above the first four is parented to the region
        // here, and the vanilla handling is skipped for it
        private static bool PhysicsRegionPrefix(PlayerPhysicsRegion __instance, Collider other)
        {
            // returning true lets vanilla OnTriggerStay run; any case not matched here, and any
            // exception, falls back to it.
            try
            {
                // only the ragdoll's spine.002 collider on layer 20 is handled, so other colliders
                // on that layer go to vanilla.
                if (other == null || other.gameObject.layer != 20 ||
                    other.gameObject.name != "spine.002") return true;
                DeadBodyInfo b = other.GetComponentInParent<DeadBodyInfo>();
                // bodies with playerObjectId below Crew.Vanilla keep the vanilla path.
                if (b == null || b.playerObjectId < Crew.Vanilla) return true;
                if (GameNetworkManager.Instance.localPlayerController == null) return true;
                // the body is parented once; later calls find isParentedToPhysicsRegion set and
                // only skip the vanilla method.
                if (!b.isParentedToPhysicsRegion)
                    b.SetPhysicsParent(__instance.physicsTransform, __instance.physicsCollider);
                return false;
            }
            catch (Exception) { return true; }
        }

        /// <summary>
        /// the ref write replaces the member limit before Steam creates the lobby.
        /// </summary>
        private static void CreateLobbyPrefix(ref int maxMembers)
        {
            maxMembers = Crew.HostLimit;
        }

        private static void LobbyCreatedPostfix(ref Lobby lobby)
        {
            try
            {
                // the token in the lobby metadata is how the lobby carries the host's SteadyCrew
                // token.
                lobby.SetData(Crew.LobbyKey, Crew.Token);
                // MaxMembers is written only when Steam's value differs from Crew.HostLimit.
                if (lobby.MaxMembers != Crew.HostLimit) lobby.MaxMembers = Crew.HostLimit;
                Plugin.Say("Steam lobby created for up to " + Crew.HostLimit + " players.");
            }
            catch (Exception e) { Plugin.Log.LogError("lobby setup: " + e); }
        }

        // the token rides at the end of the connection payload; approval below
        // looks at every comma-separated part of it
        private static void ConnectionDataPostfix()
        {
            // the payload is decoded and re-encoded as ASCII; the Contains check stops a second
            // call from appending twice, so a payload "A" becomes "A,<token>" once and stays so.
            try
            {
                NetworkManager mgr = NetworkManager.Singleton;
                if (mgr == null || mgr.NetworkConfig.ConnectionData == null) return;
                string payload = System.Text.Encoding.ASCII.GetString(mgr.NetworkConfig.ConnectionData);
                if (payload.Contains("," + Crew.Token)) return;
                mgr.NetworkConfig.ConnectionData =
                    System.Text.Encoding.ASCII.GetBytes(payload + "," + Crew.Token);
            }
            catch (Exception e) { Plugin.Log.LogError("connection data: " + e); }
        }

        private static void ApprovalPostfix(
            NetworkManager.ConnectionApprovalRequest request,
            NetworkManager.ConnectionApprovalResponse response)
        {
            try
            {
                // nothing is checked when vanilla already refused or when Crew.Expanded is false,
                // and the host's own client is always let through.
                if (!response.Approved || !Crew.Expanded) return;
                NetworkManager mgr = NetworkManager.Singleton;
                if (mgr != null && request.ClientNetworkId == mgr.LocalClientId) return;

                string payload = request.Payload != null
                    ? System.Text.Encoding.ASCII.GetString(request.Payload) : "";
                string clientToken = null;
                // parts are tested in order and the last one starting with "sc" wins, so
                // "a,sc1,sc2" yields "sc2"; with no such part clientToken stays null.
                foreach (string part in payload.Split(','))
                    if (part.StartsWith("sc", StringComparison.Ordinal)) clientToken = part;

                // an exact match leaves the vanilla approval in place.
                if (clientToken == Crew.Token) return;

                // a null token means the client sent none and gets the missing-mod reason; any
                // other value gets the mismatch reason naming both tokens.
                response.Approved = false;
                response.Reason = clientToken == null
                    ? "This lobby needs the SteadyCrew mod (" + Plugin.Version + ")."
                    : "SteadyCrew version mismatch: host " + Crew.Token + ", you " + clientToken + ".";
                Plugin.Say("Join refused: " + response.Reason);
            }
            catch (Exception e) { Plugin.Log.LogError("approval: " + e); }
        }

        // ---- the four-wide methods -------------------------------

        internal static void Fours(string typeName, string method)
        {
            // a type missing from the game is only warned about, so one removed class does not
            // stop the rest of Apply.
            Type t = AccessTools.TypeByName(typeName);
            if (t == null) { Plugin.Warn("type " + typeName + " is gone from the game - skipped"); return; }
            Plugin.Patch(AccessTools.Method(t, method), Me, null, null, "T_Slots");
        }

        // a literal four counts as the player count when it is a compared
        // bound, the size of an array (not of objects or strings) or the
        // capacity of a new List
        private static bool IsCountUse(CodeInstruction next)
        {
            // only the instruction right after the four is examined, so a four stored to a local
            // first is never counted.
            OpCode op = next.opcode;
            if (op == OpCodes.Blt || op == OpCodes.Blt_S)
                return true;
            if (op == OpCodes.Bge || op == OpCodes.Bge_S)
                return true;
            if (op == OpCodes.Bne_Un || op == OpCodes.Bne_Un_S)
                return true;
            if (op == OpCodes.Beq || op == OpCodes.Beq_S)
                return true;
            if (op == OpCodes.Bgt || op == OpCodes.Bgt_S)
                return true;
            if (op == OpCodes.Ble || op == OpCodes.Ble_S)
                return true;
            // clt, cgt and ceq count for comparisons written as a bool value instead of a branch.
            if (op == OpCodes.Clt || op == OpCodes.Cgt || op == OpCodes.Ceq)
                return true;
            // arrays of object or string keep the literal four.
            if (op == OpCodes.Newarr)
                return (Type)next.operand != typeof(object) && (Type)next.operand != typeof(string);
            if (op == OpCodes.Newobj)
            {
                ConstructorInfo c = next.operand as ConstructorInfo;
                // any List<T> constructor counts, the capacity one being the form that takes an
                // int just pushed.
                return c != null && c.DeclaringType.IsGenericType &&
                       c.DeclaringType.GetGenericTypeDefinition() == typeof(List<>);
            }
            return false;
        }

        private static IEnumerable<CodeInstruction> Replace(IEnumerable<CodeInstruction> source, MethodBase original, MethodInfo with)
        {
            // the instructions are copied into a list so each one can be checked against its
            // successor.
            List<CodeInstruction> code = new List<CodeInstruction>(source);
            int n = 0;
            // the loop stops one short of the end so code[i + 1] always exists.
            for (int i = 0; i < code.Count - 1; i++)
            {
                // only the short ldc.i4.4 form is matched; ldc.i4.s 4 or ldc.i4 4 are left alone.
                if (code[i].opcode != OpCodes.Ldc_I4_4)
                    continue;
                if (!IsCountUse(code[i + 1]))
                    continue;
                // the instruction is changed in place, so labels and exception blocks on it stay,
                // and the getter pushes one int just as the constant did, so the stack is
                // unchanged.
                code[i].opcode = OpCodes.Call;
                code[i].operand = with;
                n++;
            }
            // zero replacements are warned about, otherwise the count goes to the debug log.
            if (n == 0)
                Plugin.Warn(original.DeclaringType.Name + "." + original.Name + ": no player-count constant found (already patched by another mod, or the game changed).");
            else
                Plugin.Dbg(original.DeclaringType.Name + "." + original.Name + ": " + n + " constant(s) now follow the player pool.");
            return code;
        }

        private static IEnumerable<CodeInstruction> T_Slots(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            return Replace(instructions, original, SlotsGetter);
        }

        private static IEnumerable<CodeInstruction> T_Approval(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            return Replace(instructions, original, ApprovalLimit);
        }

        // the member limit in the joinable check becomes Crew.LobbyCap of the
        // lobby that is checked
        private static IEnumerable<CodeInstruction> T_Lobby(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            // only a four followed by bge or blt, the member-limit comparison, is replaced.
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            int n = 0;
            for (int i = 0; i < code.Count - 1; i++)
            {
                if (code[i].opcode != OpCodes.Ldc_I4_4)
                    continue;
                OpCode follow = code[i + 1].opcode;
                if (follow != OpCodes.Bge && follow != OpCodes.Bge_S && follow != OpCodes.Blt && follow != OpCodes.Blt_S)
                    continue;
                // in this instance method argument 1 is the lobby being checked; LobbyCap takes it
                // and pushes one int, so the branch sees the same stack as before, and labels on
                // the four now start at ldarg.1.
                code[i].opcode = OpCodes.Ldarg_1;
                code[i].operand = null;
                code.Insert(i + 1, new CodeInstruction(OpCodes.Call, LobbyCap));
                n++;
                // the extra step skips the inserted call so it is not examined as a candidate.
                i++;
            }
            if (n == 0)
                Plugin.Warn("LobbyDataIsJoinable: member limit check not found.");
            return code;
        }

        // ---- the mixer --------------------------------------------

        // reroutes every AudioMixer.SetFloat(string, float) call to the shim in Voice
        private static IEnumerable<CodeInstruction> T_Mixer(IEnumerable<CodeInstruction> instructions)
        {
            // instructions are yielded lazily and edited in place, so labels survive.
            foreach (CodeInstruction i in instructions)
            {
                if (i.opcode == OpCodes.Callvirt || i.opcode == OpCodes.Call)
                {
                    if (i.operand is MethodInfo && (MethodInfo)i.operand == MixerSetFloat)
                    {
                        // the opcode becomes call because callvirt needs an instance method as
                        // target.
                        i.opcode = OpCodes.Call;
                        i.operand = MixerShim;
                    }
                }
                yield return i;
            }
        }

        // ---- ragdoll tags -----------------------------------------

        // the string "PlayerRagdoll{0}" followed by a Format call; the call
        // goes to Crew.RagdollTag instead
        private static IEnumerable<CodeInstruction> T_RagdollTag(IEnumerable<CodeInstruction> instructions)
        {
            // hold is set by the tag string and cleared after the first matching Format call, so
            // only that call is redirected and Format calls before the string are left alone.
            bool hold = false;
            foreach (CodeInstruction i in instructions)
            {
                if (i.opcode == OpCodes.Ldstr && (i.operand as string) == "PlayerRagdoll{0}")
                {
                    hold = true;
                }
                else if (hold && i.opcode == OpCodes.Call && i.operand is MethodInfo && (MethodInfo)i.operand == FormatOne)
                {
                    // only the operand changes; the opcode is already call and the stack is
                    // unchanged.
                    i.operand = RagdollTag;
                    hold = false;
                }
                yield return i;
            }
        }
    }
}
