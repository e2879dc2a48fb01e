// The host's part, and no more: plays BepInEx's loader, starts the game stand-in, then passes what the
// person at the keyboard types: "press KEY" holds a key for one frame ("press KEY SECONDS" that long),
// "pvp on|off" sets the players' PvP toggle, "skill SKILL LEVEL" the other players' level in a skill,
// "wait SECONDS" runs frames, "skills" opens the Skills window, "screen" prints the texts on screen,
// "slide VALUE" drags the open window's slider, "language NAME" switches the game's language, "relog" leaves
// the world and enters it again with the same character, and any other line goes to the
// game console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Vorehalla;

namespace Example
{
    public static class Host
    {
        /// <summary>Loads the plug-in as BepInEx does, opens the main menu and enters a world with a local player.</summary>
        public static VorehallaPlugin Start(string root)
        {
            // The config path is built from the root, so the root is set first, and both are set
            // before the plug-in loads.
            Paths.BepInExRootPath = Path.Combine(root, "BepInEx");
            Paths.ConfigPath = Path.Combine(Paths.BepInExRootPath, "config");
            // The config folder has to exist before loading, since the plug-in's settings are
            // written under it.
            Directory.CreateDirectory(Paths.ConfigPath);
            var plugin = Chainloader.Load<VorehallaPlugin>();
            // The plug-in gets one frame before the menu opens.
            Frames.Step();
            StandInWorld.OpenMenu();
            StandInWorld.EnterWorld();
            return plugin;
        }

        /// <summary>One line of input: a key press, a wait, or a console line.</summary>
        public static void Line(string line)
        {
            line = line.Trim();
            if (line.Length == 0) return;
            // Double spaces make no empty words, and the trimmed line is not empty, so words[0]
            // always exists.
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Key names match in any case, so "press space" and "press Space" are the same key.
            if (words[0] == "press" && words.Length == 2 && Enum.TryParse(words[1], true, out KeyCode key))
            {
                Frames.Press(key);
                Frames.Step();
            }
            else if (words[0] == "press" && words.Length == 3 && Enum.TryParse(words[1], true, out key)
                     && float.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float holdFor))
            {
                // The key is held over all frames of the given seconds, then let go; "0.5" parses
                // the same in every culture.
                Frames.Hold(key, true);
                Frames.RunSeconds(holdFor);
                Frames.Hold(key, false);
            }
            else if (words[0] == "pvp" && words.Length == 2)
            {
                // Each person's own PvP toggle; every player on this one peer is played from this keyboard.
                foreach (Player player in Player.GetAllPlayers()) player.SetPVP(words[1] == "on");
                Frames.Step();
            }
            else if (words[0] == "skill" && words.Length == 3 && Enum.TryParse(words[1], true, out Skills.SkillType skill)
                     && float.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float level))
            {
                // The other people's own progress, which their saves bring into the game; the local player's is left alone.
                if (!Player.m_localPlayer.GetSkills().m_skillData.ContainsKey(skill))
                    System.Console.WriteLine("No such skill: " + words[1]);
                else
                    foreach (Player player in Player.GetAllPlayers())
                    {
                        if (player == Player.m_localPlayer) continue;
                        // The new entry borrows the local player's skill info, which the check
                        // above has shown to exist.
                        Dictionary<Skills.SkillType, Skills.Skill> theirs = player.GetSkills().m_skillData;
                        // A skill they have not gained yet starts now, as the game adds it on first use.
                        if (!theirs.ContainsKey(skill)) theirs[skill] = new Skills.Skill(Player.m_localPlayer.GetSkills().m_skillData[skill].m_info);
                        theirs[skill].m_level = level;
                    }
            }
            else if (words[0] == "wait" && words.Length == 2
                     && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds))
                Frames.RunSeconds(seconds);
            else if (line == "skills")
            {
                // The inventory's Skills button.
                StandInWorld.OpenSkills();
                Frames.Step();
            }
            else if (line == "screen")
            {
                // Starting at the Hud's parent prints the windows beside the Hud as well as the
                // Hud itself.
                Screen(Hud.instance.transform.parent);
                // The inventory's weight line: what is carried against what can be.
                Player me = Player.m_localPlayer;
                // Both sides round up, so 12.2 of 300 shows as 13/300.
                System.Console.WriteLine($"[screen] weight {Mathf.CeilToInt(me.GetInventory().GetTotalWeight())}/"
                                         + Mathf.CeilToInt(me.GetMaxCarryWeight()));
            }
            else if (words[0] == "slide" && words.Length == 2
                     && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
            {
                // Every slider in the window gets the same value; a Slider clamps it to its own
                // range.
                foreach (Slider slider in StandInWorld.SkillsWindow.GetComponentsInChildren<Slider>()) slider.value = value;
                Frames.Step();
            }
            else if (words[0] == "language" && words.Length == 2)
            {
                // The settings' language choice.
                Localization.instance.SetLanguage(words[1]);
                Frames.Step();
            }
            else if (line == "relog")
            {
                StandInWorld.Respawn(afterDeath: false);
                Frames.Step();
            }
            else
            {
                // A "press", "skill" or other command whose words do not parse also ends up here,
                // as a console line.
                StandInWorld.Type(line);
                Frames.Step();
            }
        }

        /// <summary>Prints the shown texts under <paramref name="at"/> as a player reads them: the texts side by side
        /// on one line, then each slider's value.</summary>
        static void Screen(Transform at)
        {
            // A hidden branch is skipped whole, so nothing under an inactive parent is printed.
            if (!at.gameObject.activeInHierarchy) return;
            var texts = new List<string>();
            foreach (Transform child in at)
            {
                TMP_Text text = child.GetComponent<TMP_Text>();
                // Only direct children count here, and empty texts are left out; deeper levels
                // print their own lines.
                if (text != null && child.gameObject.activeSelf && !string.IsNullOrEmpty(text.text)) texts.Add(text.text);
            }
            if (texts.Count > 0) System.Console.WriteLine("[screen] " + string.Join(" | ", texts));
            Slider slider = at.GetComponent<Slider>();
            if (slider != null)
                System.Console.WriteLine($"[screen] slider {slider.value:0.##} ({slider.minValue:0.##} to {slider.maxValue:0.##})");
            foreach (Transform child in at) Screen(child);
        }

        public static void Main(string[] args)
        {
            // With no argument, the game's folders go under the temp folder.
            Start(args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "vorehalla-example"));
            string line;
            while ((line = System.Console.ReadLine()) != null) Line(line);
        }
    }
}
