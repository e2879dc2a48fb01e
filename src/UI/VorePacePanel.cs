using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Vorehalla.Core;

namespace Vorehalla.UI
{
    /// <summary>
    ///     Digestion speed inside the skills window, in a row above the skill columns.
    ///
    ///     The panel is laid into the dialog's skill list, takes the text style of the window's own
    ///     labels, pushes the skill rows below it and grows the list so every row still fits.
    /// </summary>
    internal static class VorePacePanel
    {
        /// <summary>One skill row is this far from the next.</summary>
        private const float Gap = 31f;

        /// <summary>The same subtraction vanilla applies to its first elements.</summary>
        private const float First = 4f;

        /// <summary>The panel's height.</summary>
        private const float Tall = 153f;
        private const float BarHeight = 12f;
        private const float HandleWidth = 5f;
        private const float HandleHeight = 16f;

        private static readonly Color BackColor = new Color(0.10f, 0.09f, 0.08f, 0.85f);
        private static readonly Color BarBackColor = new Color(0.16f, 0.15f, 0.13f, 0.95f);
        private static readonly Color BarFillColor = new Color(0.62f, 0.44f, 0.18f, 1f);
        private static readonly Color TextColor = new Color(0.90f, 0.88f, 0.82f, 1f);
        private static readonly Color DimColor = new Color(0.72f, 0.69f, 0.62f, 1f);

        /// <summary>
        /// One shared panel for every skills window. It is rebuilt when it is missing or sits under
        /// another list.
        /// </summary>
        private static RectTransform _root;
        private static Slider _slider;
        private static TMP_Text _name;
        private static TMP_Text _title;
        private static TMP_Text _label;
        private static TMP_Text _sizes;

        /// <summary>Build the panel in the skill list if needed, place it and put the speed slider on it.</summary>
        public static void Attach(SkillsDialog dialog)
        {
            if (dialog == null)
            {
                return;
            }

            var list = dialog.m_listRoot != null ? dialog.m_listRoot : (RectTransform)dialog.transform;
            // Also true once Unity has destroyed the panel along with an earlier dialog.
            if (_root == null || _root.parent != list)
            {
                Build(list);
            }

            // Runs on every Attach, not only after a build.
            Place(_root, dialog);
            // Adopt copies the donor's colour, so Dim has to come after it or its lowered alpha
            // would be overwritten.
            Adopt(_name, dialog, SkillNameSize(dialog));
            Adopt(_title, dialog, 16f);
            Adopt(_label, dialog, 13f);
            Adopt(_sizes, dialog, 13f);
            Dim(_label);
            Dim(_sizes);
            // Last, so the slider range and labels match the stomach as it is now.
            Show();
        }

        /// <summary>The digestion lines read smaller and fainter than the skill names.</summary>
        private static void Dim(TMP_Text text)
        {
            if (text != null)
            {
                // Keeps the colour and sets only the alpha to 0.75.
                text.color = new Color(text.color.r, text.color.g, text.color.b, 0.75f);
            }
        }

        /// <summary>
        ///     Lay the panel over <c>m_listRoot</c>'s own row layout, above the first element,
        ///     growing the field only when the panel is taller than what is there.
        /// </summary>
        private static void Place(RectTransform rect, SkillsDialog dialog)
        {
            var list = dialog.m_listRoot;
            if (list == null || rect.parent != list)
            {
                // Fallback: 40 units narrower than the window, centred, with the bottom edge 20
                // units above the window's bottom. For example, a window 600 tall gives y = -280.
                var window = (RectTransform)dialog.transform;
                rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
                rect.pivot = new Vector2(0.5f, 0f);
                rect.sizeDelta = new Vector2(window.rect.width - 40f, Tall);
                rect.anchoredPosition = new Vector2(0f, -window.rect.height * 0.5f + 20f);
                VorehallaPlugin.Log.LogWarning("Digestion speed: skill list not found — bar placed at the bottom of the window.");

                return;
            }

            var skills = Skills();
            // A floor of 1 keeps a zero spacing from cancelling the skill rows in the height sum.
            var step = Mathf.Max(1f, dialog.m_spacing);
            var element = dialog.m_elementPrefab != null
                ? dialog.m_elementPrefab.GetComponent<RectTransform>() : null;
            // The panel takes the prefab's own anchors, size and pivot, so it is placed exactly
            // the way the skill rows are.
            if (element != null)
            {
                rect.anchorMin = element.anchorMin;
                rect.anchorMax = element.anchorMax;
                rect.pivot = element.pivot;
                rect.sizeDelta = new Vector2(element.sizeDelta.x, Tall);
            }
            else
            {
                rect.anchorMin = new Vector2(0f, 1f);
                rect.anchorMax = new Vector2(1f, 1f);
                rect.pivot = new Vector2(0.5f, 1f);
                rect.sizeDelta = new Vector2(0f, Tall);
            }

            // The step the rows are laid out with: a prefab carries its proven one, and
            // m_spacing is only the backup.
            var measured = element != null && element.rect.height > 1f ? element.rect.height : step;
            // This moves the panel down by the part of its extra height above the pivot, so its
            // top lines up with a row's top. With Tall 153 and rows 31 tall: pivot.y 1 gives 4,
            // pivot.y 0.5 gives 65, and pivot.y 0 gives 126.
            var inset = First + Mathf.Max(0f, Tall - measured) * (1f - rect.pivot.y);
            rect.anchoredPosition = new Vector2(0f, -inset);

            // Rows are shifted before the field is sized.
            Push(list, rect);

            // The field must hold every skill row and the panel.
            var current = list.rect.height;
            // For example, 12 skills × 31 + 153 = 525. The field never shrinks. A height of 1 or
            // less counts as not laid out yet and is replaced outright.
            var needed = current > 1f
                ? Mathf.Max(current, skills * step + Tall)
                : skills * step + Tall;
            // The half-unit margin skips resizes caused by rounding.
            if (needed > current + 0.5f)
            {
                list.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, needed);
            }

            // Last sibling, so the panel draws over the rows.
            rect.SetAsLastSibling();
            VorehallaPlugin.Log.LogInfo(
                $"Vore skill: row placed first, skills below it {skills}, "
                    + $"step {step:0.#}, field {current:0.#} -> {needed:0.#}.");
        }

        /// <summary>Shift every skill row under <paramref name="mine" /> down by the panel's height.</summary>
        private static void Push(RectTransform list, RectTransform mine)
        {
            for (var i = 0; i < list.childCount; i++)
            {
                var child = list.GetChild(i) as RectTransform;
                if (child == null || child == mine)
                {
                    continue;
                }

                var pos = child.anchoredPosition;
                // Active and inactive rows alike are moved down by the full panel height.
                child.anchoredPosition = new Vector2(pos.x, pos.y - Tall);
            }
        }

        /// <summary>
        ///     Scroll the skill list back to its top when <paramref name="target" /> is the
        ///     topmost row beside the panel.
        /// </summary>
        public static void KeepTop(SkillsDialog dialog, RectTransform target)
        {
            if (dialog == null || target == null)
            {
                return;
            }

            var list = dialog.m_listRoot;
            // The list only scrolls while the panel lives in this dialog's list. Selecting the
            // panel itself never scrolls it.
            if (_root == null || list == null || _root.parent != list || target == _root)
            {
                return;
            }

            if (!Topmost(list, target))
            {
                return;
            }

            var scroll = dialog.GetComponentInChildren<ScrollRect>(true);
            if (scroll != null)
            {
                // 1 is the top in ScrollRect's normalized position.
                scroll.verticalNormalizedPosition = 1f;
            }
        }

        /// <summary>True while no other active row, the panel aside, is above <paramref name="target" />.</summary>
        private static bool Topmost(RectTransform list, RectTransform target)
        {
            var targetY = target.anchoredPosition.y;
            for (var i = 0; i < list.childCount; i++)
            {
                var child = list.GetChild(i) as RectTransform;
                if (child == null || child == _root || child == target)
                {
                    continue;
                }

                // Inactive rows do not count. A larger y is nearer the top.
                if (child.gameObject.activeSelf && child.anchoredPosition.y > targetY)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>One row per known skill — what <c>UpdateSkills</c> draws.</summary>
        private static int Skills()
        {
            var player = Player.m_localPlayer;
            var skills = player != null ? player.GetSkills() : null;
            var known = skills != null ? skills.GetSkillList() : null;
            // 0 with no local player, so the field is then sized for the panel alone.
            return known != null ? known.Count : 0;
        }

        /// <summary>A full-width inset panel for the embedded speed slider.</summary>
        private static void Build(RectTransform parent)
        {
            _root = MakeRect("VorehallaPace", parent);
            var background = _root.gameObject.AddComponent<Image>();
            background.color = BackColor;

            // The name in large type, then the sizes, the title and the digestion speed.
            _name = MakeText(_root, "Name", 16f);
            // Line tops at -4, -35, -66 and -97 step 31 apart, the same distance as one skill row.
            Line(_name.rectTransform, -4f, 20f);
            _name.text = L.Get("vorehalla_pace_skill");

            _title = MakeText(_root, "Title", 15f);
            Line(_title.rectTransform, -66f, 18f);

            _sizes = MakeText(_root, "Sizes", 13f);
            Line(_sizes.rectTransform, -35f, 16f);

            _label = MakeText(_root, "Label", 13f);
            Line(_label.rectTransform, -97f, 16f);

            // The bar and its grabber, in the row's lower part.
            var bar = MakeRect("Bar", _root);
            bar.anchorMin = new Vector2(0f, 0f);
            bar.anchorMax = new Vector2(1f, 0f);
            bar.pivot = new Vector2(0.5f, 0f);
            // The bar sits 8 units above the panel's bottom and spans its width less 16.
            bar.anchoredPosition = new Vector2(0f, 8f);
            bar.sizeDelta = new Vector2(-16f, BarHeight);
            var frame = bar.gameObject.AddComponent<Image>();
            frame.color = BarBackColor;

            var fillArea = MakeRect("FillArea", bar);
            Stretch(fillArea);

            var fill = MakeRect("Fill", fillArea);
            Stretch(fill);
            var fillImage = fill.gameObject.AddComponent<Image>();
            fillImage.color = BarFillColor;
            fillImage.raycastTarget = false;

            var handleArea = MakeRect("HandleArea", bar);
            Stretch(handleArea);
            var handle = MakeRect("Handle", handleArea);
            handle.sizeDelta = new Vector2(HandleWidth, HandleHeight);
            var grip = handle.gameObject.AddComponent<Image>();
            grip.color = TextColor;
            grip.raycastTarget = true;

            // Added after its children exist, so the fill and handle can be assigned straight
            // away.
            _slider = bar.gameObject.AddComponent<Slider>();
            _slider.fillRect = fill;
            _slider.handleRect = handle;
            _slider.targetGraphic = grip;
            _slider.direction = Slider.Direction.LeftToRight;
            _slider.minValue = 0f;
            // Only a starting range. Show replaces it with the stomach's ceiling.
            _slider.maxValue = VoreStomach.PaceMax;
            _slider.wholeNumbers = false;

            _title.text = L.Get("vorehalla_pace_title");
            // The listener comes last, so none of the setup reaches Moved.
            _slider.onValueChanged.AddListener(Moved);
            VorehallaPlugin.Log.LogInfo("Digestion speed: slider embedded into the skills window.");
        }

        /// <summary>Fill in the current settings each time the window opens.</summary>
        private static void Show()
        {
            var stomach = Stomach();
            if (stomach == null || _slider == null)
            {
                return;
            }

            // The ceiling grows with the skill, so the reach is widened before the value is
            // fitted into it.
            if (!Mathf.Approximately(_slider.maxValue, stomach.Ceiling))
            {
                _slider.maxValue = stomach.Ceiling;
            }

            // Without notify, so opening the window does not write the value back through Moved.
            _slider.SetValueWithoutNotify(stomach.Pace);
            Label(stomach);
        }

        private static void Moved(float value)
        {
            var stomach = Stomach();
            if (stomach == null)
            {
                return;
            }

            stomach.Pace = value;
            Label(stomach);
        }

        private static void Label(VoreStomach stomach)
        {
            if (_label != null)
            {
                // Amounts of 0.0001 or less are left out, so tiny remainders do not show as 0.0.
                var lent = stomach.Lent > 0.0001f ? $"   {L.Get("vorehalla_pace_lent", ("value", stomach.Lent.ToString("0.0#")))}" : "";
                // With no current pace, the idle text shows only the ceiling.
                _label.text = stomach.PaceNow <= 0f
                    ? L.Get("vorehalla_pace_idle", ("ceiling", stomach.Ceiling.ToString("0.#")))
                    : L.Get("vorehalla_pace_running", ("pace", stomach.Pace.ToString("0.0#")), ("lent", lent), ("ceiling", stomach.Ceiling.ToString("0.#")));
            }

            // Volume is what a meal takes; how big a thing the stomach holds is what the volume
            // limit permits. Both grow with the skill.
            if (_sizes != null)
            {
                _sizes.text = L.Get("vorehalla_pace_sizes", ("volume", stomach.TotalVolume.ToString("0.#")), ("max", VoreStomach.VolumeMax.ToString("0.#")), ("prey", VoreSkill.Prey.ToString("0.#")));
            }
        }

        private static VoreStomach Stomach()
        {
            return Player.m_localPlayer != null ? Player.m_localPlayer.GetComponent<VoreStomach>() : null;
        }

        /// <summary>Called when the UI language changes.</summary>
        public static void Relabel()
        {
            if (_name != null)
            {
                _name.text = L.Get("vorehalla_pace_skill");
            }

            if (_title != null)
            {
                _title.text = L.Get("vorehalla_pace_title");
            }

            var stomach = Stomach();
            if (stomach != null)
            {
                Label(stomach);
            }
        }

        private static RectTransform MakeRect(string name, RectTransform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            return rect;
        }

        private static TMP_Text MakeText(RectTransform parent, string name, float size)
        {
            var rect = MakeRect(name, parent);
            var text = rect.gameObject.AddComponent<TextMeshProUGUI>();
            text.fontSize = size;
            text.color = TextColor;
            text.alignment = TextAlignmentOptions.Left;
            text.raycastTarget = false;

            return text;
        }

        /// <summary>
        ///     The font size of the skill name in the dialog's element prefab, or 16 when it is
        ///     not found.
        /// </summary>
        private static float SkillNameSize(SkillsDialog dialog)
        {
            var prefab = dialog.m_elementPrefab;
            // Looks for a child named "name" in the element prefab.
            var given = prefab != null ? Utils.FindChild(prefab.transform, "name") : null;
            var text = given != null ? given.GetComponent<TMP_Text>() : null;
            // A size of 1 or less counts as unset.
            if (text != null && text.fontSize > 1f)
            {
                return text.fontSize;
            }

            VorehallaPlugin.Log.LogWarning("Vore skill: skill name size not found — using 16.");
            return 16f;
        }

        /// <summary>
        ///     Copies the font and weight of a text that already draws on the window's dark ground.
        ///     The prefab's own labels first: they are the ones known to read here.
        /// </summary>
        private static void Adopt(TMP_Text text, SkillsDialog dialog, float size)
        {
            if (text == null)
            {
                return;
            }

            // Donor order: the element prefab, then the live list, then the total skill text.
            var donor = dialog.m_elementPrefab != null
                ? dialog.m_elementPrefab.GetComponentInChildren<TMP_Text>(true) : null;
            if (donor == null && dialog.m_listRoot != null)
            {
                donor = dialog.m_listRoot.GetComponentInChildren<TMP_Text>(true);
            }

            if (donor == null)
            {
                donor = dialog.m_totalSkillText;
            }

            if (donor == null)
            {
                VorehallaPlugin.Log.LogWarning("Digestion speed: found no one to copy the label style from.");
                return;
            }

            text.font = donor.font;
            text.fontSharedMaterial = donor.fontSharedMaterial;
            text.fontStyle = donor.fontStyle;
            text.color = donor.color;
            // Auto sizing is off so the size passed in holds.
            text.enableAutoSizing = false;
            text.fontSize = size;

            VorehallaPlugin.Trace(
                $"[skills] label style copied from '{donor.name}': font "
                    + (donor.font != null ? donor.font.name : "none")
                    + ", material " + (donor.fontSharedMaterial != null
                                           ? donor.fontSharedMaterial.name
                                           : "none"));
        }

        private static void Line(RectTransform rect, float top, float height)
        {
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.anchoredPosition = new Vector2(0f, top);
            // Stretched across the width with 8 units of inset on each side.
            rect.sizeDelta = new Vector2(-16f, height);
        }

        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }
    }
}
