using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using Vorehalla.Core;

namespace Vorehalla.UI
{
    /// <summary>
    ///     Live bonuses on the skills window's rows: the difference between a skill's effective
    ///     level and its stored one goes into the row's bonus text, and the level bar shows the
    ///     effective level.
    /// </summary>
    internal static class VoreSkillRows
    {
        /// <summary>What each skill element of the open window stands for, captured at open time.</summary>
        private struct Row
        {
            /// <summary>The skill's own record, read live each tick.</summary>
            public Skills.Skill Skill;

            /// <summary>The element's bonus text, or null when it has none.</summary>
            public TMP_Text Bonus;

            /// <summary>The element's total level bar, or null when it has none.</summary>
            public GuiBar Total;
        }

        /// <summary>The skill elements of the open window, in list order.</summary>
        private static readonly List<Row> _rows = new List<Row>();

        /// <summary>
        /// The window whose elements _rows holds.
        /// </summary>
        private static SkillsDialog _dialog;

        /// <summary>The share last put on screen, so the window updates only when the share moves.</summary>
        private static float _drawnShare = float.NaN;

        /// <summary>
        /// The borrowed total last put on screen, reset with the share.
        /// </summary>
        private static float _drawnTotal = float.NaN;

        /// <summary>
        /// This is null when the window type has no such private field, and Catch then logs a
        /// warning and records no rows.
        /// </summary>
        private static readonly FieldInfo ElementsField =
            typeof(SkillsDialog).GetField("m_elements", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>Record the elements of the window that was just opened; the skills are filled right after.</summary>
        public static void Catch(SkillsDialog dialog)
        {
            _rows.Clear();
            _dialog = dialog;
            // NaN never counts as the same in Same, so the first Tick after opening always draws.
            _drawnShare = float.NaN;
            _drawnTotal = float.NaN;

            var player = Player.m_localPlayer;
            var skills = player != null ? player.GetSkills() : null;
            if (dialog == null || skills == null)
            {
                return;
            }

            var elements = ElementsField?.GetValue(dialog) as List<GameObject>;
            if (elements == null)
            {
                VorehallaPlugin.Log.LogWarning("Loan: skills window rows not found — bonuses won't update live.");
                return;
            }

            var known = skills.GetSkillList();
            // Skills and elements are paired by index, so element i must belong to skill i. The
            // shorter list sets the count, so extra entries on either side are left without a row.
            var count = Mathf.Min(known.Count, elements.Count);
            for (var i = 0; i < count; i++)
            {
                var element = elements[i];
                // A null element or skill is skipped, so _rows can hold fewer entries than the
                // window.
                if (element == null || known[i] == null)
                {
                    continue;
                }

                _rows.Add(new Row
                {
                    Skill = known[i],
                    Bonus = Part<TMP_Text>(element, "bonustext"),
                    Total = Part<GuiBar>(element, "levelbar_total")
                });
            }
        }

        /// <summary>Called from the skills window's update: put the current bonuses on screen.</summary>
        public static void Tick(SkillsDialog dialog)
        {
            // This also skips a window other than the one caught, and one whose rows could not be
            // read.
            if (dialog == null || dialog != _dialog || _rows.Count == 0)
            {
                return;
            }

            // Redraw only when the borrowed share or total has moved.
            if (Same(VoreBorrowedSkills.Fraction, _drawnShare)
                && Same(VoreBorrowedSkills.Total, _drawnTotal))
            {
                return;
            }

            _drawnShare = VoreBorrowedSkills.Fraction;
            _drawnTotal = VoreBorrowedSkills.Total;
            Draw();
        }

        /// <summary>The skills window is closing: let go of the element references.</summary>
        public static void Forget()
        {
            _rows.Clear();
            _dialog = null;
        }

        private static void Draw()
        {
            var player = Player.m_localPlayer;
            var skills = player != null ? player.GetSkills() : null;
            if (skills == null)
            {
                return;
            }

            foreach (var row in _rows)
            {
                if (row.Skill == null || row.Skill.m_info == null)
                {
                    continue;
                }

                var level = skills.GetSkillLevel(row.Skill.m_info.m_skill);
                // The bonus is shown only where the effective level differs from the whole
                // stored level.
                var visible = level != Mathf.Floor(row.Skill.m_level);
                if (row.Bonus != null)
                {
                    // Visibility and text are written only when they change, so an unchanged row
                    // is left as it is on each redraw.
                    if (row.Bonus.gameObject.activeSelf != visible)
                    {
                        row.Bonus.gameObject.SetActive(visible);
                    }

                    if (visible)
                    {
                        // For example, an effective level of 27 over a stored 24.6 gives 2.4,
                        // shown as "+2".
                        var value = (level - row.Skill.m_level).ToString("+0");
                        if (row.Bonus.text != value)
                        {
                            row.Bonus.text = value;
                        }
                    }
                }

                // The bar shows the effective level out of 100.
                if (row.Total != null)
                {
                    row.Total.SetValue(level / 100f);
                }
            }
        }

        /// <summary>The child of a bar element by name, as its component.</summary>
        private static T Part<T>(GameObject row, string name) where T : Component
        {
            var child = Utils.FindChild(row.transform, name);
            return child != null ? child.GetComponent<T>() : null;
        }

        private static bool Same(float a, float b)
        {
            // A NaN on either side compares as different; otherwise values within 0.0001 count as
            // unchanged.
            return !float.IsNaN(a) && !float.IsNaN(b) && Mathf.Abs(a - b) < 0.0001f;
        }
    }
}
