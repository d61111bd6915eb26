using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace SteadyCrew
{
    // The shared end-of-round state waits in the game. Each wait needs an answer
    // from every connected client; one client who never finishes leaves the
    // whole group stuck (missing scrap scan, doors that never open, held cam).
    // This keeps every wait the comparison used to have and adds the clock and
    // the cut-off.
    internal static class FlowGuard
    {
        /// <summary>
        /// The order must match the states array, which is indexed by (int)kind.
        /// </summary>
        private enum Wait { LevelGen, DoorsLoad, Unload, Revive, Fired }

        private static readonly Type Me = typeof(FlowGuard);
        private static readonly Dictionary<MethodBase, Wait> waits = new Dictionary<MethodBase, Wait>();

        private static readonly WaitState[] states = new[]
        {
            new WaitState { label = "level generation" },
            new WaitState { label = "moon loading" },
            new WaitState { label = "moon unloading" },
            new WaitState { label = "end-of-round revive" },
            new WaitState { label = "end-of-quota revive" },
        };

        private class WaitState
        {
            public string label;
            /// <summary>
            /// start -1 and lastPoll -100 make the first poll look like the start of a new wait.
            /// </summary>
            public float start = -1f;
            public float lastPoll = -100f;
            public float lastNotice;
        }

        /// <summary>
        /// Reused on each call; Expected and WaitPostfix clear them first.
        /// </summary>
        private static readonly HashSet<ulong> expected = new HashSet<ulong>();
        private static readonly List<ulong> missing = new List<ulong>();
        /// <summary>
        /// -1 means no drift is being timed; the other Since fields use -1 the same way.
        /// </summary>
        private static float driftSince = -1f;

        // When each client last finished a scene step, by client id.
        private static readonly Dictionary<ulong, float> sceneDone = new Dictionary<ulong, float>();

        /// <summary>
        /// Fields of the EndOfGame state machine. Each stays null if the coroutine class lacks it,
        /// and the finalizer falls back then.
        /// </summary>
        private static FieldInfo machineThis;
        private static FieldInfo machineBodies;
        private static FieldInfo machinePlayers;

        private static bool On { get { return Plugin.GuardEnabled.Value; } }
        /// <summary>
        /// Real time, so timeouts keep running whatever timeScale is.
        /// </summary>
        private static float Now { get { return Time.realtimeSinceStartup; } }

        public static void Apply()
        {
            HookWaits(typeof(StartOfRound), "<unloadSceneForAllPlayers>b__", Wait.Unload);
            HookWaits(typeof(StartOfRound), "<OpenShipDoors>b__", Wait.DoorsLoad);
            HookWaits(typeof(StartOfRound), "<EndOfGame>b__", Wait.Revive);
            HookWaits(typeof(StartOfRound), "<playersFiredGameOver>b__", Wait.Fired);
            HookWaits(typeof(RoundManager), "<LoadNewLevelWait>b__", Wait.LevelGen);

            Plugin.Patch(Plugin.M(typeof(StartOfRound), "SceneManager_OnLoad"), Me,
                postfix: "SceneLoadStartedPostfix");
            Plugin.Patch(Plugin.M(typeof(StartOfRound), "SceneManager_OnLoadComplete1"), Me,
                postfix: "SceneLoadDonePostfix");

            // Bring anyone who is late up to the generation the rest are already
            // on, then announce the landing only once this machine is there too.
            Plugin.Patch(GenerateRpc, Me, prefix: "GeneratePrefix");
            Plugin.Patch(FinishRpc, Me, prefix: "FinishPrefix");

            // The lever runs this on the client that pulls it and the server RPC runs it on the
            // host; LaunchPrefix has a branch for each.
            Plugin.Patch(Plugin.M(typeof(StartMatchLever), "StartGame"), Me, prefix: "LaunchPrefix");
            Plugin.Patch(Plugin.M(typeof(StartOfRound), "StartGameServerRpc"), Me, prefix: "LaunchPrefix");

            // The launch grace is measured from reaching orbit or from the
            // moment a client connected, whichever is later.
            Plugin.Patch(Plugin.M(typeof(StartOfRound), "SetShipReadyToLand"), Me, postfix: "OrbitPostfix");
            // Start sets orbitSince too, so the first orbit after loading has a starting time.
            Plugin.Patch(Plugin.M(typeof(StartOfRound), "Start"), Me, postfix: "OrbitPostfix");
            Plugin.Patch(Plugin.M(typeof(StartOfRound), "OnClientConnect"), Me, postfix: "ClientConnectPostfix");

            // ReviveDeadPlayers() can return early from its reset loop and so
            // skip the whole respawn. Early returns jump on to the respawn part
            // instead, and a throw finishes the revive by hand.
            Plugin.Patch(Plugin.M(typeof(StartOfRound), "ReviveDeadPlayers"), Me,
                prefix: "RevivePrefix", transpiler: "T_Revive", finalizer: "ReviveFinalizer");

            // EndOfGameClientRpc can die before its coroutine is started, and
            // then the end-of-round state is never reached. Start the sequence
            // from outside the broken method.
            Plugin.Patch(Plugin.M(typeof(StartOfRound), "EndOfGameClientRpc"), Me,
                prefix: "EndRpcPrefix", finalizer: "EndRpcFinalizer");

            // End-of-round steps whose errors are logged without stopping the
            // rest of the sequence.
            Plugin.Patch(Plugin.M(typeof(StartOfRound), "WritePlayerNotes"), Me, finalizer: "Swallow");
            Plugin.Patch(Plugin.M(typeof(HUDManager), "FillEndGameStats"), Me, finalizer: "Swallow");
            Plugin.Patch(Plugin.M(typeof(StartOfRound), "OnShipLandedMiscEvents"), Me, finalizer: "Swallow");

            // Note which end-of-day steps already ran, so the recovery does not
            // run them again.
            Plugin.Patch(Plugin.M(typeof(StartOfRound), "PassTimeToNextDay"), Me, prefix: "PassTimePrefix");
            Plugin.Patch(Plugin.M(typeof(TimeOfDay), "SetNewProfitQuota"), Me, prefix: "QuotaPrefix");

            Plugin.Patch(Plugin.M(typeof(StartOfRound), "EndOfGame"), Me, postfix: "EndCoroutinePostfix");
            // If several nested types match, the last one found is used.
            Type endClass = null;
            foreach (var n in typeof(StartOfRound).GetNestedTypes(Plugin.Any))
            {
                if (n.Name.StartsWith("<EndOfGame>d__", StringComparison.Ordinal)) endClass = n;
            }
            // This return only skips the MoveNext finalizer; every patch above is already applied.
            if (endClass == null) { Plugin.Warn("EndOfGame coroutine class not found - its recovery is off."); return; }
            machineThis = endClass.GetField("<>4__this", Plugin.Any);
            machineBodies = endClass.GetField("bodiesInsured", Plugin.Any);
            machinePlayers = endClass.GetField("connectedPlayersOnServer", Plugin.Any);
            Plugin.Patch(endClass.GetMethod("MoveNext", Plugin.Any), Me,
                finalizer: "EndStepFinalizer");
        }

        // ---- give up on someone who really is gone -----------------------------

        private static void HookWaits(Type type, string prefix, Wait kind)
        {
            int hooked = 0;
            foreach (var m in type.GetMethods(BindingFlags.DeclaredOnly | Plugin.Any))
            {
                // Only the compiler-generated lambdas with the bool condition
                // (no parameters) that read the client count.
                if (!m.Name.StartsWith(prefix, StringComparison.Ordinal)) continue;
                // Only parameterless bool lambdas are wait conditions; others with the same name
                // prefix are skipped.
                if (m.ReturnType != typeof(bool) || m.GetParameters().Length != 0) continue;

                bool readsClients = false;
                foreach (var ci in PatchProcessor.GetOriginalInstructions(m))
                {
                    var f = ci.operand as FieldInfo;
                    if (f != null && f.Name == "connectedPlayers") { readsClients = true; break; }
                }
                if (!readsClients) continue;

                // Only a successful patch is recorded, so waits holds only hooked methods.
                if (Plugin.Patch(m, Me, postfix: "WaitPostfix")) { waits[m] = kind; hooked++; }
            }
            if (hooked == 0) Plugin.Warn("wait point '" + prefix + "' not found - " + states[(int)kind].label + " is not guarded.");
        }

        /// <summary>
        /// Holds the host plus every connected client that has a roster slot, and is always empty
        /// on a client. It returns the shared set, which the next call clears, so a caller must be
        /// done with it before calling again. Reconcile calls this too.
        /// </summary>
        private static HashSet<ulong> Expected()
        {
            expected.Clear();
            var net = NetworkManager.Singleton;
            var sor = StartOfRound.Instance;
            if (net == null || sor == null || !net.IsServer) return expected;
            expected.Add(net.LocalClientId);
            var ids = net.ConnectedClientsIds;
            for (int i = 0; i < ids.Count; i++)
            {
                if (sor.ClientPlayerList.ContainsKey(ids[i])) expected.Add(ids[i]);
            }
            return expected;
        }

        private static string NameOf(ulong clientId)
        {
            try
            {
                var sor = StartOfRound.Instance;
                int slot;
                // A missing entry, an out-of-range slot or any error gives the plain client id
                // instead.
                if (sor.ClientPlayerList.TryGetValue(clientId, out slot) && slot >= 0 && slot < sor.allPlayerScripts.Length)
                    return sor.allPlayerScripts[slot].playerUsername;
            }
            catch (Exception) { }
            return "client " + clientId;
        }

        private static string Names(List<ulong> ids)
        {
            var parts = new string[ids.Count];
            for (int i = 0; i < ids.Count; i++) parts[i] = NameOf(ids[i]);
            return string.Join(", ", parts);
        }

        // A player can lose their roster entry while the server work is still
        // running (the game does this when a client disconnects mid-round). The
        // count the counters reach then is not the one the host expects.
        private static void Reconcile(bool now)
        {
            var net = NetworkManager.Singleton;
            var sor = StartOfRound.Instance;
            var gnm = GameNetworkManager.Instance;
            if (net == null || sor == null || gnm == null || !net.IsServer || !net.IsListening)
            {
                // When this machine is not hosting there is nothing to compare, so the drift clock
                // is reset.
                driftSince = -1f;
                return;
            }

            int should = Expected().Count;
            // The rule kept here is that connectedPlayers equals the number of players in the game
            // and connectedPlayersAmount is one less. With the host and three clients, that is 4
            // and 3.
            bool ok = gnm.connectedPlayers == should && sor.connectedPlayersAmount == should - 1;
            if (ok) { driftSince = -1f; return; }

            if (driftSince < 0f) driftSince = Now;
            // Unless now is true, the mismatch must last three seconds before it is corrected. The
            // lever path passes true and corrects at once.
            if (!now && Now - driftSince < 3f) return;

            Plugin.Warn("Player counters drifted (connectedPlayers " + gnm.connectedPlayers +
                ", connectedPlayersAmount " + sor.connectedPlayersAmount + ") while " + should +
                " player(s) are really in the game - corrected.");
            gnm.connectedPlayers = should;
            sor.connectedPlayersAmount = should - 1;
            driftSince = -1f;
        }

        private static void HookScenes()
        {
            var net = NetworkManager.Singleton;
            if (net == null || !net.IsServer || net.SceneManager == null) return;
            // Subscribes once per NetworkSceneManager instance. A new instance drops the old
            // per-client times.
            if (hooked == net.SceneManager) return;
            hooked = net.SceneManager;
            hooked.OnSceneEvent += OnSceneEvent;
            sceneDone.Clear();
            connectedAt.Clear();
        }

        private static NetworkSceneManager hooked;

        private static void OnSceneEvent(SceneEvent e)
        {
            // Each completion, including a joining client's sync, is stamped per client. The start
            // of a new load or unload clears every stamp, so only completions of the current step
            // count.
            switch (e.SceneEventType)
            {
                case SceneEventType.LoadComplete:
                case SceneEventType.UnloadComplete:
                case SceneEventType.SynchronizeComplete:
                    sceneDone[e.ClientId] = Now;
                    break;
                case SceneEventType.Load:
                case SceneEventType.Unload:
                    sceneDone.Clear();
                    break;
            }
        }

        private static float Limit(Wait kind)
        {
            // Seconds from config. WaitPostfix treats zero or less as no limit.
            switch (kind)
            {
                case Wait.LevelGen:
                case Wait.DoorsLoad: return Plugin.LoadTimeout.Value;
                case Wait.Unload: return Plugin.UnloadTimeout.Value;
                default: return Plugin.ReviveTimeout.Value;
            }
        }

        // A client that simply has not loaded the moon must arrive when it can.
        // The revive and fired checks only compare counts, so taking such a
        // client off this list cannot start the next phase.
        private static bool CanCatchUp(Wait kind)
        {
            // Unload, Revive and Fired go on without the missing players. LevelGen and DoorsLoad
            // disconnect them instead.
            return kind != Wait.LevelGen && kind != Wait.DoorsLoad;
        }

        private static List<ulong> ListFor(Wait kind)
        {
            switch (kind)
            {
                // Revive and Fired have no list; they compare playersRevived with the number of
                // players.
                case Wait.LevelGen: return RoundManager.Instance.playersFinishedGeneratingFloor;
                case Wait.DoorsLoad:
                case Wait.Unload: return StartOfRound.Instance.fullyLoadedPlayers;
                default: return null;
            }
        }

        private static void WaitPostfix(MethodBase __originalMethod, ref bool __result)
        {
            try
            {
                Wait kind;
                // Runs after every poll of a hooked condition. waits maps each hooked lambda to
                // its kind, and anything not in it is left alone.
                if (!On || !waits.TryGetValue(__originalMethod, out kind)) return;

                var st = states[(int)kind];
                float now = Now;
                // A gap of more than two seconds between polls means a new wait began.
                if (now - st.lastPoll > 2f)
                {
                    // The first poll after a gap restarts both the clock and the notice timer.
                    // While the game keeps polling, the gaps stay under two seconds. lastPoll
                    // starts at -100, so the very first poll also starts a wait.
                    st.start = now;
                    st.lastNotice = now;
                }
                st.lastPoll = now;
                if (__result) return;

                // A counter that has stayed wrong for three seconds is corrected here, because the
                // hooked conditions read connectedPlayers.
                Reconcile(false);

                var want = Expected();
                var list = ListFor(kind);
                var sor = StartOfRound.Instance;

                missing.Clear();
                bool complete;
                if (list != null)
                {
                    foreach (ulong id in want)
                    {
                        if (list.Contains(id)) continue;
                        // A client whose scene load finished but whose report was
                        // lost is given one grace period before being named.
                        if (kind == Wait.DoorsLoad || kind == Wait.Unload)
                        {
                            float doneAt;
                            // The completion must belong to this wait, with half a second of
                            // slack, and must be more than 3 s old. Example: a wait that started
                            // at 100 s and a scene that finished at 99.7 s mean the client is
                            // counted once the clock passes 102.7 s.
                            if (sceneDone.TryGetValue(id, out doneAt) && doneAt >= st.start - 0.5f && now - doneAt > 3f)
                            {
                                // Adding the id to the game's own list is what satisfies the
                                // game's comparison, not only this check.
                                list.Add(id);
                                Plugin.Warn(NameOf(id) + " finished " + st.label + " but its report never arrived - counted anyway.");
                                continue;
                            }
                        }
                        missing.Add(id);
                    }
                    complete = missing.Count == 0;
                }
                else
                {
                    // The revive count is compared with the people really in the
                    // game, so extra connections cannot satisfy it.
                    complete = Revived(sor) >= want.Count;
                }

                if (complete)
                {
                    Plugin.Dbg(st.label + ": everyone really connected has reported.");
                    __result = true;
                    return;
                }

                float elapsed = now - st.start;
                float limit = Limit(kind);
                // Built before any list is changed below, so the messages name the players who
                // were actually missing.
                string who = list != null ? Names(missing) : (want.Count - Revived(sor)) + " player(s)";

                // A limit of zero or less never cuts off; the progress notices below still run.
                if (limit > 0f && elapsed > limit)
                {
                    if (CanCatchUp(kind))
                    {
                        Plugin.Warn("Waited " + elapsed.ToString("0") + "s for " + who + " (" + st.label +
                            ") - going on, they will catch up.");
                        if (list != null)
                        {
                            // The game's loop ends when the lists match in length,
                            // so everyone present must be in the list, not only
                            // the people who were missed.
                            foreach (ulong id in missing) list.Add(id);
                        }
                        else
                        {
                            // Raising the revive count to the real player count is what lets the
                            // count-only check pass.
                            SetRevived(sor, want.Count);
                        }
                        Announce("[SteadyCrew] no longer waiting for " + who + " (" + st.label + ").");
                        __result = true;
                        return;
                    }
                    Plugin.Warn("Waited " + elapsed.ToString("0") + "s for " + who + " (" + st.label +
                        ") - disconnecting them so the round can start; they can join again.");
                    Announce("[SteadyCrew] " + who + " did not finish loading in " + limit.ToString("0") + "s and was disconnected.");

                    var nm = NetworkManager.Singleton;
                    foreach (ulong id in missing.ToArray())
                    {
                        if (id == nm.LocalClientId) continue;
                        try { nm.DisconnectClient(id, "Your game did not finish loading the moon in time. Join again while the ship is in orbit."); }
                        catch (Exception e) { Plugin.Log.LogError("disconnecting client " + id + ": " + e); }
                    }
                    // The clock restarts, so another round of disconnects needs another full
                    // limit. __result stays false and the game keeps waiting, with a smaller set
                    // from Expected once they leave.
                    st.start = now;
                    return;
                }

                // A progress line at most every 15 s; chat messages only once the wait is past 25
                // s.
                if (now - st.lastNotice > 15f)
                {
                    st.lastNotice = now;
                    Plugin.Say("Still waiting (" + elapsed.ToString("0") + "s" + (limit > 0f ? " of " + limit.ToString("0") + "s" : "") + ") on " + st.label + ": " + who);
                    if (elapsed > 25f) Announce("[SteadyCrew] waiting for " + who + " (" + st.label + ", " + elapsed.ToString("0") + "s).");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("wait guard: " + e);
            }
        }

        // ---- messages shown to the crew ----------------------------------------

        private static void Announce(string text)
        {
            try
            {
                if (Plugin.AnnounceInChat.Value && HUDManager.Instance != null && NetworkManager.Singleton.IsServer)
                    HUDManager.Instance.AddTextToChatOnServer(text, -1);
            }
            catch (Exception) { }
        }

        // ---- moon loading ------------------------------------------------------

        private static bool Executing(NetworkBehaviour nb)
        {
            // Without the stage field nothing counts as executing, and both RPC prefixes let the
            // call run unchanged.
            if (StageField == null) return false;
            return Convert.ToInt32(StageField.GetValue(nb)) == 1;
        }

        private static AsyncOperation loadOp;
        private static float loadDoneAt = -1f;

        private static bool StillLoading()
        {
            // Only a client sets loadOp. The result is true while the load runs and for two
            // seconds after it reports done: a load done at 50.0 s holds until 52.0 s. If the
            // load-complete postfix clears loadOp first, the hold ends at once.
            if (loadOp == null) return false;
            if (!loadOp.isDone) { loadDoneAt = -1f; return true; }
            if (loadDoneAt < 0f) loadDoneAt = Now;
            // The switch does several more things after the scene activates; a
            // spawn that arrives inside this window would lose its scene.
            return Now - loadDoneAt < 2f;
        }

        private static void SceneLoadStartedPostfix(StartOfRound __instance, AsyncOperation __3)
        {
            // __3 is the fourth parameter of SceneManager_OnLoad, taken by position. The host
            // never holds anything.
            if (__instance.IsServer) return;
            loadOp = __3;
            loadDoneAt = -1f;
        }

        private static void SceneLoadDonePostfix(StartOfRound __instance)
        {
            if (__instance.IsServer) return;
            loadOp = null;
        }

        // ---- a late generation -------------------------------------------------

        private static readonly FieldInfo StageField =
            typeof(NetworkBehaviour).GetField("__rpc_exec_stage", Plugin.Any);
        private static readonly MethodInfo GenerateRpc =
            AccessTools.Method(typeof(RoundManager), "GenerateNewLevelClientRpc");
        private static readonly MethodInfo FinishRpc =
            AccessTools.Method(typeof(RoundManager), "FinishGeneratingNewLevelClientRpc");
        private static readonly FieldInfo DungeonField =
            AccessTools.Field(typeof(RoundManager), "dungeonGenerator");

        /// <summary>
        /// Arguments of a held generate, in RPC order; null when nothing is held.
        /// </summary>
        private static object[] heldGenerate;
        private static bool heldFinish;
        private static bool replaying;
        /// <summary>
        /// True after a held generate was replayed, so a finish arriving while that generation
        /// still runs is held too.
        /// </summary>
        private static bool generatedLate;
        private static float heldSince;
        private static float orbitSince;

        private static bool GenerationRunning(RoundManager rm)
        {
            // True only while a dungeon generator exists, the level spawns scrap and generation
            // has not completed. A level without scrap spawning never counts as running.
            var dungeon = DungeonField != null ? DungeonField.GetValue(rm) as UnityEngine.Object : null;
            return dungeon != null && rm.currentLevel != null && rm.currentLevel.spawnEnemiesAndScrap && !rm.dungeonCompletedGenerating;
        }

        /// <summary>
        /// Parameter names must match the RPC's for Harmony to fill them. Returning false skips the
        /// original, and the arguments are kept in the RPC's own order for Replay.
        /// </summary>
        private static bool GeneratePrefix(RoundManager __instance, int randomSeed, int levelID,
            int moldIterations, int moldStartPosition, int[] syncDestroyedMold)
        {
            try
            {
                // The replay itself, the host and the sending side of the RPC always run the
                // original.
                if (!On || replaying || __instance.IsServer || !Executing(__instance)) return true;

                // Each new request drops whatever was held for an earlier one.
                heldGenerate = null;
                heldFinish = false;
                generatedLate = false;
                if (!StillLoading()) return true;

                heldGenerate = new object[] { randomSeed, levelID, moldIterations, moldStartPosition, syncDestroyedMold };
                heldSince = Now;
                Plugin.Warn("The host started generating the level while this machine is still loading the moon - holding that until the moon is in.");
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("late loader: " + e);
                return true;
            }
        }

        private static bool FinishPrefix(RoundManager __instance)
        {
            try
            {
                if (!On || replaying || __instance.IsServer || !Executing(__instance)) return true;
                // The game holds this step itself until every client reports the
                // level as generated, so while nothing was ever held here the
                // host has finished the same generation this machine did.
                if (heldGenerate == null && !(generatedLate && GenerationRunning(__instance))) return true;
                // A finish is held while a generate is still held, or while a late replay is still
                // generating.
                heldFinish = true;
                Plugin.Warn("The host finished the landing before this machine generated the level - holding that step as well.");
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("late loader: " + e);
                return true;
            }
        }

        // Runs the suppressed landing steps exactly as they would have run the
        // first time.
        private static void Replay(NetworkBehaviour target, MethodInfo rpc, object[] args)
        {
            // Sets the Netcode execution stage to 1, the value Executing looks for, so the invoked
            // RPC runs its body on this machine. The old stage is put back in finally even if the
            // body throws, and the replaying flag lets both prefixes pass the call through. Invoke
            // wraps any error thrown inside, so the inner exception is logged.
            var stage = StageField.GetValue(target);
            replaying = true;
            try
            {
                StageField.SetValue(target, Enum.ToObject(StageField.FieldType, 1));
                rpc.Invoke(target, args);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("late loader replay of " + rpc.Name + ": " + (e.InnerException ?? e));
            }
            finally
            {
                StageField.SetValue(target, stage);
                replaying = false;
            }
        }

        private static void LateLoaderTick()
        {
            if (heldGenerate == null && !heldFinish) return;
            var rm = RoundManager.Instance;
            // If any needed piece is missing, the holds are dropped rather than replayed.
            if (rm == null || rm.IsServer || StageField == null || GenerateRpc == null || FinishRpc == null)
            {
                heldGenerate = null;
                heldFinish = false;
                return;
            }

            if (heldGenerate != null)
            {
                if (StillLoading()) return;
                var args = heldGenerate;
                heldGenerate = null;
                generatedLate = true;
                Plugin.Warn("Moon loaded " + (Now - heldSince).ToString("0") + "s after the host asked for the level - generating it now.");
                Replay(rm, GenerateRpc, args);
                // Returning here means the held finish is looked at no sooner than the next tick.
                return;
            }

            // The prefix holds the whole finish RPC until the host's own
            // generation is done, so by the time it runs the level is only
            // still generating when this machine is the one that was late.
            if (heldFinish && !GenerationRunning(rm))
            {
                heldFinish = false;
                Plugin.Warn("Level generated - finishing the landing on this machine.");
                Replay(rm, FinishRpc, new object[0]);
            }
        }

        private static void OrbitPostfix()
        {
            orbitSince = Now;
        }

        // When each client connected, by client id.
        private static readonly Dictionary<ulong, float> connectedAt = new Dictionary<ulong, float>();

        /// <summary>
        /// clientId must match the original's parameter name. The time stays until a new scene
        /// manager is hooked.
        /// </summary>
        private static void ClientConnectPostfix(ulong clientId)
        {
            connectedAt[clientId] = Now;
        }

        // ---- launch the game on the people who are there -----------------------

        private static void LaunchPrefix()
        {
            // The prefix returns nothing, so the original always runs; it only fills
            // fullyLoadedPlayers first.
            try
            {
                if (!On) return;
                var sor = StartOfRound.Instance;
                var net = NetworkManager.Singleton;
                if (sor == null || net == null || !net.IsListening) return;
                // Acts only in orbit and before travel starts; at other times the list stays as
                // the game has it.
                if (!sor.inShipPhase || sor.travellingToNewLevel) return;

                var list = sor.fullyLoadedPlayers;

                if (!net.IsServer)
                {
                    // A client counts every player it knows of as loaded, so the
                    // lever is not refused because of its own partial list.
                    foreach (var key in sor.ClientPlayerList.Keys)
                    {
                        if (!list.Contains(key)) list.Add(key);
                    }
                    // The lever needs the list to be at least as long as
                    // connectedPlayersAmount + 1, and a client can know of fewer
                    // players than that, so the list is padded.
                    ulong fill = ulong.MaxValue;
                    // Placeholder ids count down from ulong.MaxValue, so none repeats. With
                    // connectedPlayersAmount 3 and two known players, MaxValue and MaxValue - 1
                    // are added.
                    while (list.Count < sor.connectedPlayersAmount + 1)
                    {
                        list.Add(fill--);
                    }
                    return;
                }

                // Corrects the counters at once, without the three-second settle, before Expected
                // is read.
                Reconcile(true);
                var now = Now;
                foreach (ulong id in Expected())
                {
                    if (list.Contains(id)) continue;

                    // A client that connected in orbit has not had a chance to
                    // report its scene yet, so its own connect time sets the
                    // clock. Everyone else is measured from reaching orbit.
                    float at;
                    // Example: orbit was reached at 100 s, the client connected at 130 s and
                    // LaunchGrace is 20. The client is then counted from 150 s on. A client with
                    // no connect time is measured from 100 s.
                    float since = connectedAt.TryGetValue(id, out at) ? Mathf.Max(orbitSince, at) : orbitSince;
                    bool reported = sceneDone.ContainsKey(id);
                    // A client with any scene completion on record is added at once; one without
                    // is added only after the grace.
                    if (!reported && now - since <= Plugin.LaunchGrace.Value) continue;

                    list.Add(id);
                    Plugin.Warn(NameOf(id) + " was never marked as loaded in orbit - counted as loaded so the lever works.");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("lever guard: " + e);
            }
        }

        // ---- keep the end-of-round recovery from starting again ----------------

        private static readonly MethodInfo PassTime =
            AccessTools.Method(typeof(StartOfRound), "PassTimeToNextDay");
        private static readonly MethodInfo EndStats =
            AccessTools.Method(typeof(StartOfRound), "GetEndgameStatsInOrder");
        private static readonly FieldInfo RevivedField =
            AccessTools.Field(typeof(StartOfRound), "playersRevived");

        private static int Revived(StartOfRound sor) { return (int)RevivedField.GetValue(sor); }
        private static void SetRevived(StartOfRound sor, int value) { RevivedField.SetValue(sor, value); }

        private static void RevivePrefix()
        {
            reviveCalled = true;
        }

        private static void PassTimePrefix()
        {
            passTimeCalled = true;
        }

        private static void QuotaPrefix()
        {
            quotaCalled = true;
        }

        private static void EndCoroutinePostfix()
        {
            coroutineStarted = true;
        }

        // Logs the error of an end-of-round step and lets the rest of the
        // sequence go on, so the rest of the day is not given up on.
        private static Exception Swallow(Exception __exception, MethodBase __originalMethod)
        {
            // Returning null suppresses the exception, so the caller gets the method's default
            // result and carries on.
            if (__exception != null)
            {
                Plugin.Log.LogError(__originalMethod.DeclaringType.Name + "." + __originalMethod.Name +
                    " threw; carrying on without it: " + __exception);
            }
            return null;
        }

        /// <summary>
        /// Cleared when EndOfGameClientRpc starts and set by the prefixes as each step runs, so the
        /// recovery repeats only steps that never began.
        /// </summary>
        private static bool reviveCalled, passTimeCalled, quotaCalled, coroutineStarted;

        private static void EndRpcPrefix()
        {
            reviveCalled = passTimeCalled = quotaCalled = coroutineStarted = false;
        }

        private static Exception EndRpcFinalizer(StartOfRound __instance, Exception __exception,
            int bodiesInsured, int connectedPlayersOnServer, int scrapCollectedOnServer)
        {
            // The broadcast died somewhere. If it reached here the sequence may
            // not have started, so start it from outside the broken method.
            if (__exception == null) return null;
            Plugin.Log.LogError("EndOfGameClientRpc threw: " + __exception);
            try
            {
                // Once the coroutine has started, its MoveNext finalizer handles later failures,
                // so the recovery starts here only if it never began.
                if (On && !coroutineStarted && Runner.Instance != null)
                {
                    Plugin.Warn("The end-of-round sequence never started on this machine - running the recovery sequence.");
                    Runner.Instance.StartCoroutine(FinishEndOfGame(__instance, connectedPlayersOnServer));
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("end-of-round recovery: " + e);
            }
            return null;   // the original exception dies here, inside the RPC wrapper
        }

        private static Exception EndStepFinalizer(object __instance, Exception __exception, ref bool __result)
        {
            if (__exception == null) return null;

            // The sequence died at this step on this machine, so neither the
            // scene switch nor the revive ever ran and the ship would stay in
            // this state forever. Say that and finish the day the way the
            // game's own last steps would have.
            Plugin.Log.LogError("The end-of-round sequence threw and would have stopped here: " + __exception);
            try
            {
                __result = false;    // stop here, do not repeat on later frames
                if (On && Runner.Instance != null)
                {
                    // Uses the state machine's own StartOfRound and player count when their fields
                    // were found; otherwise the current instance and a count of 0.
                    var sor = machineThis != null ? machineThis.GetValue(__instance) as StartOfRound : StartOfRound.Instance;
                    int onServer = machinePlayers != null ? (int)machinePlayers.GetValue(__instance) : 0;
                    Runner.Instance.StartCoroutine(FinishEndOfGame(sor, onServer));
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("end-of-round recovery: " + e);
            }
            return null;
        }

        private static IEnumerator FinishEndOfGame(StartOfRound sor, int connectedPlayersOnServer)
        {
            // Each step is skipped if its flag shows it already ran. sor is checked after every
            // pause because a destroyed Unity object compares equal to null.
            yield return new WaitForSeconds(1f);
            if (sor != null)
            {
                if (!reviveCalled)
                {
                    try { sor.ReviveDeadPlayers(); } catch (Exception e) { Plugin.Log.LogError("recovery revive: " + e); }
                    try { RoundManager.Instance.ResetEnemyVariables(); } catch (Exception e) { Plugin.Log.LogError("recovery enemies: " + e); }
                }
                yield return new WaitForSeconds(2f);
            }
            if (sor != null)
            {
                if (!passTimeCalled)
                {
                    // The player count is passed on as the day change's argument. From the
                    // MoveNext path it is 0 if its field was not found.
                    try { PassTime.Invoke(sor, new object[] { connectedPlayersOnServer }); }
                    catch (Exception e) { Plugin.Log.LogError("recovery day change: " + e); }
                }
                yield return new WaitForSeconds(1.7f);
            }
            if (sor != null)
            {
                try { HUDManager.Instance.HideHUD(false); } catch (Exception) { }
                sor.shipIsLeaving = false;

                if (!sor.IsServer)
                {
                    // A client only reports its revive; the host decides the next phase.
                    try { sor.PlayerHasRevivedServerRpc(); }
                    catch (Exception e) { Plugin.Log.LogError("recovery report: " + e); }
                    Plugin.Say("End-of-round recovery finished (client).");
                }
                else
                {
                    // The host counts its own revive, then waits until everyone in Expected has
                    // reported or ReviveTimeout passes. With a timeout of zero or less it does not
                    // wait.
                    SetRevived(sor, Revived(sor) + 1);
                    float waitStart = Now;
                    while (sor != null && Revived(sor) < Expected().Count && Now - waitStart < Plugin.ReviveTimeout.Value)
                    {
                        yield return null;
                    }

                    if (sor != null)
                    {
                        // The counter is cleared for the next round before the phase RPC goes out.
                        SetRevived(sor, 0);
                        try
                        {
                            var tod = TimeOfDay.Instance;
                            bool deadline = tod.timeUntilDeadline <= 0f;
                            bool quota = tod.profitQuota - tod.quotaFulfilled <= 0f;

                            // A met quota or a challenge file takes precedence over a passed
                            // deadline. Only an unmet quota past the deadline fires the crew.
                            if (quota || sor.isChallengeFile)
                            {
                                // a quota met by the deadline means a new one is due; the
                                // original method set it only when its coroutine
                                // survived to this step
                                if (deadline && !sor.isChallengeFile && !quotaCalled) tod.SetNewProfitQuota();
                                sor.AllPlayersHaveRevivedClientRpc();
                            }
                            else if (deadline)
                            {
                                sor.FirePlayersAfterDeadlineClientRpc((int[])EndStats.Invoke(sor, null), false);
                            }
                            else
                            {
                                sor.AllPlayersHaveRevivedClientRpc();
                            }
                        }
                        catch (Exception e) { Plugin.Log.LogError("recovery host tail: " + e); }
                        Plugin.Say("End-of-round recovery finished (host).");
                    }
                }
            }
        }

        private static IEnumerable<CodeInstruction> T_Revive(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
        {
            var list = new List<CodeInstruction>(instructions);

            // Find where the respawn part begins, marked by its log string.
            int bodyStart = -1;
            for (int i = 0; i < list.Count; i++)
            {
                // The first instruction that loads exactly this string becomes the branch target.
                if (list[i].opcode == OpCodes.Ldstr && (list[i].operand as string) == "Reviving players G") { bodyStart = i; break; }
            }
            // Without the marker no instruction is changed, and every return stays as it was.
            if (bodyStart < 0) { Plugin.Warn("ReviveDeadPlayers changed shape - early-return fix not applied."); return list; }

            Label continueLabel = generator.DefineLabel();
            // The label is added alongside any labels the instruction already has, so other jumps
            // into it still land there.
            list[bodyStart].labels.Add(continueLabel);

            int changed = 0;
            // Only returns before the marker become branches to it; returns after it still end the
            // method.
            for (int i = 0; i < bodyStart; i++)
            {
                if (list[i].opcode != OpCodes.Ret) continue;
                list[i].opcode = OpCodes.Br;
                list[i].operand = continueLabel;
                changed++;
            }
            Plugin.Dbg("ReviveDeadPlayers: " + changed + " early return(s) now continue with the next player.");
            return list;
        }

        private static Exception ReviveFinalizer(Exception __exception)
        {
            if (__exception == null) return null;
            // A throw skips the rest of the method, so the revive is finished
            // by hand.
            Plugin.Log.LogError("ReviveDeadPlayers threw part-way; finishing the revive by hand: " + __exception);
            try { Recovery.FinishRevive(); }
            catch (Exception e) { Plugin.Log.LogError("manual revive: " + e); }
            return null;
        }

        private static float nextTick;
        private static bool lastInShip;
        private static float phaseSince;
        private static bool orbitRepairDone;
        private static float livingDriftSince = -1f;
        private static float allDeadSince = -1f;
        /// <summary>
        /// Indexes into allPlayerScripts of players already dead when this orbit began.
        /// </summary>
        private static readonly HashSet<int> deadAtOrbit = new HashSet<int>();

        // ---- everything that has to settle every half second -------------------

        public static void Tick()
        {
            // Throttled to every half second of unscaled time, so a changed timeScale does not
            // slow it.
            if (!On || Time.unscaledTime < nextTick) return;
            nextTick = Time.unscaledTime + 0.5f;

            var sor = StartOfRound.Instance;
            var gnm = GameNetworkManager.Instance;
            var net = NetworkManager.Singleton;
            if (sor == null || gnm == null || net == null || !net.IsListening || gnm.localPlayerController == null)
            {
                // Outside a running game both timers are reset, so nothing carries over.
                livingDriftSince = allDeadSince = -1f;
                return;
            }

            if (net.IsServer)
            {
                HookScenes();
                Reconcile(false);
            }
            else
            {
                try { LateLoaderTick(); }
                catch (Exception e) { Plugin.Log.LogError("late loader: " + e); }
            }

            float now = Now;

            // Each switch between orbit and moon records the time and which players are already
            // dead. lastInShip starts false, so joining a game already in orbit counts as a switch
            // on the first tick.
            if (sor.inShipPhase != lastInShip)
            {
                lastInShip = sor.inShipPhase;
                phaseSince = now;
                orbitRepairDone = false;
                deadAtOrbit.Clear();
                if (sor.inShipPhase)
                {
                    for (int i = 0; i < sor.allPlayerScripts.Length; i++)
                        if (sor.allPlayerScripts[i].isPlayerDead) deadAtOrbit.Add(i);
                }
            }

            // Once the ship has been in orbit for a while and nothing is still
            // loading, anyone who was already dead when orbit began and is
            // still dead is revived once. Someone who died in this orbit is
            // never touched here.
            bool waitingOnLoad = heldGenerate != null || heldFinish || StillLoading();
            // Needs eight seconds in orbit, runs once per orbit, and never while a level build or
            // moon load is held.
            if (sor.inShipPhase && !sor.shipIsLeaving && !orbitRepairDone && deadAtOrbit.Count > 0 &&
                now - phaseSince > 8f && !waitingOnLoad)
            {
                orbitRepairDone = true;
                string names = null;
                foreach (int i in deadAtOrbit)
                {
                    // Checked against the current array length, in case it is shorter than when
                    // the indexes were taken.
                    if (i < sor.allPlayerScripts.Length && sor.allPlayerScripts[i].isPlayerDead)
                        names = (names == null ? "" : names + ", ") + sor.allPlayerScripts[i].playerUsername;
                }
                if (names != null)
                {
                    Plugin.Warn("In orbit but still dead on this machine: " + names + " - reviving.");
                    try { sor.ReviveDeadPlayers(); }
                    catch (Exception e) { Plugin.Log.LogError("orbit revive: " + e); }
                }
            }

            // The living-count audit runs only while landed on a moon and not leaving; otherwise
            // both clocks are reset.
            if (!Plugin.LivingAudit.Value || sor.inShipPhase || !sor.shipHasLanded || sor.shipIsLeaving)
            {
                livingDriftSince = allDeadSince = -1f;
                return;
            }

            int alive = 0;
            for (int i = 0; i < sor.allPlayerScripts.Length; i++)
            {
                var ps = sor.allPlayerScripts[i];
                if (ps.isPlayerControlled && !ps.isPlayerDead) alive++;
            }

            // A count that stays wrong while someone is really alive would let
            // the ship leave without them, so it is corrected after a few
            // seconds of settling.
            if (alive != sor.livingPlayers)
            {
                // Corrected after more than 4 s of steady mismatch. At half-second ticks that is
                // about 4.5 s after the first mismatch is seen.
                if (livingDriftSince < 0f) livingDriftSince = now;
                else if (now - livingDriftSince > 4f)
                {
                    Plugin.Warn("livingPlayers was " + sor.livingPlayers + " with " + alive + " player(s) actually alive - corrected.");
                    sor.livingPlayers = alive;
                    livingDriftSince = -1f;
                }
            }
            else livingDriftSince = -1f;

            // Once the ship has left automatically, this no longer sends it off.
            if (alive == 0 && !sor.shipLeftAutomatically)
            {
                // Sends the ship off once everyone has been dead for five
                // seconds and it still has not left.
                if (allDeadSince < 0f) { allDeadSince = now; return; }
                if (now - allDeadSince > 5f)
                {
                    Plugin.Warn("Everyone is dead and the ship is still waiting - sending it off.");
                    allDeadSince = -1f;
                    // Both flags are set to match the dead crew before the ship is sent off.
                    sor.livingPlayers = 0;
                    sor.allPlayersDead = true;
                    try { sor.ShipLeaveAutomatically(false); } catch (Exception e) { Plugin.Log.LogError("auto leave: " + e); }
                }
            }
            else allDeadSince = -1f;
        }
    }
}
