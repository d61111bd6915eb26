/*
 * Tests the quick-menu player list. With Crew on, the list grows to MaxPlayers rows and a row is
 * cleared when its player leaves; with the moreCompany load, it stays at four rows and the extra
 * joiner is refused. Menu reads the list from the local player's menu.
 */
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace SteadyCrew.Tests
{
    [Collection("game")]
    public class UiTests
    {
        static QuickMenuManager Menu { get { return GameNetworkManager.Instance.localPlayerController.quickMenuManager; } }

        [Fact]
        public void QuickMenuListGrowsWithThePoolAndEmptiesALeavingRow()
        {
            Host.Hosted();
            Plugin.MaxPlayers.Value = 8;
            string[] names = { "Ann", "Bob", "Cat", "Dan", "Eve" };
            ulong?[] ids = names.Select(n => Host.Join(n)).ToArray();
            Engine.Run(0.5f);

            PlayerListSlot[] rows = Menu.playerListSlots;
            Assert.Equal(8, rows.Length);
            foreach (string name in names.Append("Host"))
                Assert.Contains(rows, r => r.isConnected && r.usernameHeader == name && r.slotContainer.activeSelf);
            // Added rows share the parent of the game's own rows, and row 6 is unused with five
            // clients, so it stays hidden.
            Assert.Equal(rows[3].slotContainer.transform.parent, rows[7].slotContainer.transform.parent);
            Assert.False(rows[6].slotContainer.activeSelf);

            // Eve, the fifth client, fills rows[5], since the host takes a row of its own; her
            // leaving empties that row's name and hides it.
            NetworkManager.Singleton.DisconnectClient(ids[4].Value, "bye");
            Assert.False(rows[5].isConnected);
            Assert.False(rows[5].slotContainer.activeSelf);
            Assert.Equal("", rows[5].usernameHeader);
        }

        [Fact]
        public void WithCrewOffTheListStaysAtFour()
        {
            try
            {
                Host.Load(moreCompany: true);
                Host.Hosted();
                foreach (string name in new[] { "Ann", "Bob", "Cat", "Dan" }) Host.Join(name);
                Engine.Run(0.5f);
                Assert.Equal(4, Menu.playerListSlots.Length);
                Assert.All(Menu.playerListSlots, r => Assert.True(r.isConnected));
                // The host and three clients fill the four rows, so only Dan is refused, with the
                // game's own full-lobby reason and no error logged.
                Assert.Equal("Lobby is full!", NetworkManager.Singleton.DisconnectReasons.Values.Single());
                Assert.False(Host.Logged("[Error"));
            }
            finally { Host.Load(); }
        }
    }
}
