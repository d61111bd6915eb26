using System;
using UnityEngine;

namespace SteadyCrew
{
    // The per-player UI that holds four slots: the quick menu's player list.
    // Its two methods follow the pool like the other four-wide methods, and
    // the list itself grows once the pool has.
    internal static class UiPatches
    {
        // ---- install ---------------------------------------------

        public static void Apply()
        {
            // a row is filled and emptied by player number, checked against the fixed count
            CrewPatches.Fours("QuickMenuManager", "AddUserToPlayerList");
            CrewPatches.Fours("QuickMenuManager", "RemoveUserFromPlayerList");
        }

        // ---- the player list ---------------------------------------

        public static void Tick()
        {
            if (!Crew.Expanded) return;
            GameNetworkManager gnm = GameNetworkManager.Instance;
            if (gnm == null || gnm.localPlayerController == null) return;
            QuickMenuManager menu = gnm.localPlayerController.quickMenuManager;
            // Once the list is long enough, this length check is all a frame costs.
            if (menu == null || menu.playerListSlots == null || menu.playerListSlots.Length >= Crew.Slots) return;

            PlayerListSlot[] slots = menu.playerListSlots;
            int n = slots.Length;
            // New rows copy the last row's container, as Crew.Expand copies the last player.
            GameObject template = slots[n - 1].slotContainer;
            PlayerListSlot[] more = new PlayerListSlot[Crew.Slots];
            Array.Copy(slots, more, n);
            for (int i = n; i < more.Length; i++)
            {
                GameObject row = UnityEngine.Object.Instantiate(template, template.transform.parent);
                row.name = "PlayerListSlot (" + i + ")";
                // Empty and hidden until AddUserToPlayerList fills it.
                row.SetActive(false);
                more[i] = new PlayerListSlot { slotContainer = row };
            }
            menu.playerListSlots = more;
            Plugin.Dbg("Quick menu player list grown from " + n + " to " + more.Length + " rows.");
        }
    }
}
