/*
 * Tests the story cinematics that play on sleep, the dream-text fallback, and the cinematic_queue,
 * cinematic_reset and cinematic_play console commands. Sleeper advances the shared clock, spawns a
 * named local player and sets the global keys that unlock scenes. Watched scenes are checked in
 * both places they are kept: the player's Citadel_SeenCinematics custom data and a per-player-name
 * PlayerPrefs entry.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static Tests.World;

namespace Tests
{
    public class StoryTests
    {
        private static Player Sleeper(string name, params string[] globalKeys)
        {
            // The shared clock is moved on 61 s before each player so that timing from an earlier
            // test does not carry into this one.
            Time.time += 61f;
            Player player = NewLocalPlayer(name);
            ZoneSystem.instance.m_globalKeys.Clear();
            ZoneSystem.instance.m_globalKeys.UnionWith(globalKeys);
            return player;
        }

        private static void Sleep(string dream)
        {
            // Both members are private statics, so the dream is set and the sleep handler is run
            // through reflection.
            AccessTools.Field(typeof(CinematicsManager), "m_dreamCinematic").SetValue(null, dream);
            AccessTools.Method(typeof(CinematicsManager), "OnSleep").Invoke(null, null);
        }

        private static List<string> Type(string line)
        {
            // A fresh Terminal per command means the returned chat buffer holds only this
            // command's output.
            Terminal console = new Terminal();
            console.TryRunCommand(line);
            return console.m_chatBuffer;
        }

        [Fact]
        public void Sleep_PlaysTheNextUnlockedStoryCinematicOnce()
        {
            Player player = Sleeper("Sleeper");

            // Although the dream asks for outro, the first sleep plays intro, the first unseen
            // scene, and records it in custom data and in PlayerPrefs keyed by player name.
            Sleep("outro");
            Assert.Equal("intro", CinematicsManager.m_playing);
            Assert.Equal("intro", player.m_customData["Citadel_SeenCinematics"]);
            Assert.Equal("intro", PlayerPrefs.GetString("Citadel_SeenCinematics_Sleeper", ""));

            // With intro seen and blackforest locked, the requested dream plays and the seen list
            // is unchanged. Once defeated_eikthyr is set, blackforest plays.
            Sleep("outro");
            Assert.Equal("outro", CinematicsManager.m_playing);
            Assert.Equal("intro", player.m_customData["Citadel_SeenCinematics"]);

            ZoneSystem.instance.m_globalKeys.Add("defeated_eikthyr");
            Sleep("outro");
            Assert.Equal("blackforest", CinematicsManager.m_playing);
        }

        [Fact]
        public void DreamText_FallsBackToATextWhoseKeysAreMet()
        {
            Sleeper("Dreamer", "k1");
            DreamTexts dreams = new DreamTexts();
            // Every text has a zero chance. Only this one has its keys met: it requires k1, which
            // is set. The others require k2 or forbid k1.
            DreamTexts.DreamText met = new DreamTexts.DreamText { m_chanceToDream = 0f, m_trueKeys = { "k1" } };
            dreams.m_texts.Add(new DreamTexts.DreamText { m_chanceToDream = 0f, m_trueKeys = { "k2" } });
            dreams.m_texts.Add(new DreamTexts.DreamText { m_chanceToDream = 0f, m_falseKeys = { "k1" } });
            dreams.m_texts.Add(met);

            // Twenty draws always return the met text, so a draw never falls back to a text whose
            // keys fail.
            for (int i = 0; i < 20; i++) Assert.Same(met, dreams.GetRandomDreamText());

            // While a cinematic is playing, no dream text is returned.
            CinematicsManager.Play("intro", null);
            Assert.Null(dreams.GetRandomDreamText());
        }

        [Fact]
        public void QueueCommand_MarksWatchedNextLockedAndQueued()
        {
            Player player = Sleeper("Queuer", "defeated_bonemass");
            player.m_customData["Citadel_SeenCinematics"] = "intro";

            List<string> lines = Type("cinematic_queue");
            Assert.Equal(9, lines.Count);
            Assert.StartsWith("[X] intro", lines[1]);
            Assert.EndsWith("(Locked: requires 'defeated_eikthyr')", lines[2]);
            Assert.EndsWith("(Unlocked, queued after earlier scenes)", lines[4]);
            // No [>] marker appears, because the next scene in order is locked. Adding its key
            // moves the marker onto blackforest.
            Assert.DoesNotContain(lines, line => line.StartsWith("[>]"));

            ZoneSystem.instance.m_globalKeys.Add("defeated_eikthyr");
            Assert.StartsWith("[>] blackforest", Type("cinematic_queue")[2]);

            // With no local player, the command prints only the not-found line.
            Player.m_localPlayer = null;
            Assert.Equal(new[] { "Local player not found." }, Type("cinematic_queue"));
        }

        [Fact]
        public void ResetCommand_EmptiesTheWatchedHistory()
        {
            Player player = Sleeper("Resetter");
            // The sleep records a watched scene first, so the reset has a history to clear.
            Sleep("");

            Type("cinematic_reset");

            Assert.Equal("", player.m_customData["Citadel_SeenCinematics"]);
            // The default unset tells a missing entry apart from one that the reset left empty.
            Assert.Equal("", PlayerPrefs.GetString("Citadel_SeenCinematics_Resetter", "unset"));
        }

        [Fact]
        public void PlayCommand_PlaysByNameOrPrintsUsage()
        {
            Sleeper("Player");
            // The name is matched without regard to case: Swamp plays swamp. With no name given,
            // the first line printed is the usage text.
            Assert.Equal(new[] { "Playing cinematic: swamp (result: True)" }, Type("cinematic_play Swamp"));
            Assert.Equal("swamp", CinematicsManager.m_playing);
            Assert.Equal("Usage: cinematic_play <name>", Type("cinematic_play")[0]);
        }
    }
}
