using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Vorehalla.Core;
using Vorehalla.Data;

namespace Vorehalla.UI;

/// <summary>
/// The stomach readout: a panel in the Valheim HUD that shows the total weight, the volume fill
/// against its maximum, the skill value, and what is inside (named, with health), with a button
/// and key to release the newest one.
///
/// It sits under the HUD canvas, so it carries that canvas's scaling. Its rows are pooled: the
/// pool grows to the largest count shown and is reused after that.
///
/// With nobody inside there is nothing to show, so the panel hides.
/// </summary>
internal sealed class VoreHud : MonoBehaviour
{
    private const float PanelWidth = 268f;
    private const float RowHeight = 30f;
    private const float RefreshInterval = 0.4f;

    private static readonly Color PanelColor = new(0.06f, 0.06f, 0.05f, 0.72f);
    private static readonly Color RowColor = new(1f, 1f, 1f, 0.05f);
    private static readonly Color FillColor = new(0.62f, 0.20f, 0.15f, 0.55f);
    private static readonly Color ButtonColor = new(0.42f, 0.30f, 0.12f, 0.85f);
    private static readonly Color TextColor = new(0.90f, 0.88f, 0.82f, 1f);
    private static readonly Color DimColor = new(0.72f, 0.69f, 0.62f, 1f);

    /// <summary>
    /// The one panel that static Relabel reaches.
    /// </summary>
    private static VoreHud? _live;
    /// <summary>
    /// One white sprite shared by every health bar, made on first use.
    /// </summary>
    private static Sprite? _flat;

    private RectTransform? _panel;
    private TMP_Text? _title;
    private TMP_Text? _weight;
    private TMP_Text? _volume;
    private TMP_Text? _biggest;
    private RectTransform? _rowsRoot;
    private TMP_Text? _buttonLabel;
    private TMP_FontAsset? _font;

    private readonly List<Row> _rows = new();
    /// <summary>
    /// -1 never equals a row count, so the next visible refresh always runs EnsureRows.
    /// </summary>
    private int _shownCount = -1;
    private float _timer;

    private void Start()
    {
        // Only a panel that still points here may clear this, so an older panel going away never
        // unhooks a newer one.
        _live = this;
        // The HUD's own text carries the game's font; there is no other place to take one from.
        _font = Hud.instance != null && Hud.instance.m_healthText != null ? Hud.instance.m_healthText.font : null;
        Build();
        // Forced so rows exist at once rather than after the first poll.
        Refresh(force: true);
    }

    private void OnDestroy()
    {
        if (_live == this) _live = null;
    }

    /// <summary>
    /// Re-reads the panel title after a language change. This panel draws its own text, so the
    /// switch has to come through it.
    /// </summary>
    public static void Relabel()
    {
        if (_live != null && _live._title != null) _live._title.text = L.Get("vorehalla_hud_title");
    }

    #region build

    private void Build()
    {
        _panel = MakeRect("VorehallaStomach", (RectTransform)transform);
        // Pinned to the HUD's bottom-right corner, 28 units in from each edge. Height starts at 0
        // because the size fitter sets it.
        _panel.anchorMin = _panel.anchorMax = new Vector2(1f, 0f);
        _panel.pivot = new Vector2(1f, 0f);
        _panel.anchoredPosition = new Vector2(-28f, 28f);
        _panel.sizeDelta = new Vector2(PanelWidth, 0f);

        AddImage(_panel.gameObject, PanelColor);

        VerticalLayoutGroup layout = _panel.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.padding = new RectOffset(10, 10, 8, 8);
        layout.spacing = 4f;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;
        layout.childControlWidth = true;
        layout.childControlHeight = true;

        // The height follows the rows, while the width stays at 268.
        ContentSizeFitter fitter = _panel.gameObject.AddComponent<ContentSizeFitter>();
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;

        // Header: the title, and what the contents weigh.
        RectTransform header = MakeRect("Header", _panel);
        SetHeight(header, 20f);
        HorizontalLayoutGroup headerLayout = header.gameObject.AddComponent<HorizontalLayoutGroup>();
        headerLayout.childForceExpandWidth = false;
        headerLayout.childForceExpandHeight = true;
        headerLayout.childControlWidth = true;
        headerLayout.childControlHeight = true;
        headerLayout.childAlignment = TextAnchor.MiddleLeft;

        _title = MakeText(header, "Title", 15f, FontStyles.Bold, DimColor, TextAlignmentOptions.Left);
        _title.text = L.Get("vorehalla_hud_title");
        Flexible(_title.rectTransform, 1f);

        _weight = MakeText(header, "Weight", 14f, FontStyles.Normal, DimColor, TextAlignmentOptions.Right);
        SetWidth(_weight.rectTransform, 120f);

        // Volume and skill on their own lines, so the header never has to choose what to drop.
        RectTransform second = MakeRect("Second", _panel);
        SetHeight(second, 16f);
        HorizontalLayoutGroup secondLayout = second.gameObject.AddComponent<HorizontalLayoutGroup>();
        secondLayout.childForceExpandWidth = false;
        secondLayout.childForceExpandHeight = true;
        secondLayout.childControlWidth = true;
        secondLayout.childControlHeight = true;
        secondLayout.childAlignment = TextAnchor.MiddleLeft;

        // The spacer takes the free width and pushes the text to the right edge.
        RectTransform spacer = MakeRect("Spacer", second);
        Flexible(spacer, 1f);

        _volume = MakeText(second, "Volume", 13f, FontStyles.Normal, DimColor, TextAlignmentOptions.Right);
        SetWidth(_volume.rectTransform, 120f);

        RectTransform third = MakeRect("Third", _panel);
        SetHeight(third, 16f);
        HorizontalLayoutGroup thirdLayout = third.gameObject.AddComponent<HorizontalLayoutGroup>();
        thirdLayout.childForceExpandWidth = false;
        thirdLayout.childForceExpandHeight = true;
        thirdLayout.childControlWidth = true;
        thirdLayout.childControlHeight = true;
        thirdLayout.childAlignment = TextAnchor.MiddleLeft;

        RectTransform spacer2 = MakeRect("Spacer", third);
        Flexible(spacer2, 1f);

        _biggest = MakeText(third, "Biggest", 13f, FontStyles.Normal, DimColor, TextAlignmentOptions.Right);
        SetWidth(_biggest.rectTransform, 150f);

        _rowsRoot = MakeRect("Rows", _panel);
        VerticalLayoutGroup rowsLayout = _rowsRoot.gameObject.AddComponent<VerticalLayoutGroup>();
        rowsLayout.spacing = 2f;
        rowsLayout.childForceExpandWidth = true;
        rowsLayout.childForceExpandHeight = false;
        rowsLayout.childControlWidth = true;
        rowsLayout.childControlHeight = true;

        BuildButton();
    }

    private void BuildButton()
    {
        RectTransform holder = MakeRect("Release", _panel);
        SetHeight(holder, 28f);

        Image image = AddImage(holder.gameObject, ButtonColor);
        Button button = holder.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        button.onClick.AddListener(ReleaseTop);

        _buttonLabel = MakeText(holder, "Label", 14f, FontStyles.Normal, TextColor, TextAlignmentOptions.Center);
        Stretch(_buttonLabel.rectTransform);
    }

    /// <summary>One row: an icon, the creature's name, its health as a bar behind a number.</summary>
    private Row MakeRow()
    {
        RectTransform row = MakeRect("Row", _rowsRoot!);
        SetHeight(row, RowHeight);
        AddImage(row.gameObject, RowColor);

        // The health bar: a fill image inside the row that stretches first, then the text on top
        // of it, so the number is always readable whatever the fill underneath is doing.
        RectTransform fillHolder = MakeRect("Fill", row);
        // Created before the row's layout group and as its first child, so it is drawn beneath the
        // icon and texts. Because ignoreLayout is set, the layout leaves it stretched across the
        // whole row.
        Stretch(fillHolder);
        fillHolder.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        Image fill = fillHolder.gameObject.AddComponent<Image>();
        fill.sprite = FlatSprite();
        fill.color = FillColor;
        // Filled from the left: a fillAmount of 0.25 colours the left quarter of the row.
        fill.type = Image.Type.Filled;
        fill.fillMethod = Image.FillMethod.Horizontal;
        fill.fillOrigin = (int)Image.OriginHorizontal.Left;
        fill.raycastTarget = false;

        HorizontalLayoutGroup layout = row.gameObject.AddComponent<HorizontalLayoutGroup>();
        layout.padding = new RectOffset(4, 6, 2, 2);
        layout.spacing = 6f;
        layout.childForceExpandWidth = false;
        layout.childForceExpandHeight = true;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childAlignment = TextAnchor.MiddleLeft;

        RectTransform iconHolder = MakeRect("Icon", row);
        Image icon = iconHolder.gameObject.AddComponent<Image>();
        icon.preserveAspect = true;
        // 30 - 6 = 24, so the icon stays square inside the row's padding.
        SetSize(iconHolder, RowHeight - 6f, RowHeight - 6f);

        TMP_Text name = MakeText(row, "Name", 14f, FontStyles.Normal, TextColor, TextAlignmentOptions.Left);
        // Long names end in an ellipsis instead of wrapping or crowding the health column.
        name.textWrappingMode = TextWrappingModes.NoWrap;
        name.overflowMode = TextOverflowModes.Ellipsis;
        Flexible(name.rectTransform, 1f);

        TMP_Text health = MakeText(row, "Health", 13f, FontStyles.Normal, DimColor, TextAlignmentOptions.Right);
        SetWidth(health.rectTransform, 54f);

        return new Row { Root = row.gameObject, Fill = fill, Icon = icon, Name = name, Health = health };
    }

    #endregion

    #region refresh

    private void Update()
    {
        _timer += Time.deltaTime;
        // At 0.4 s this comes to about 2.5 refreshes a second. The timer resets to 0, so any
        // overshoot is dropped.
        if (_timer < RefreshInterval) return;
        _timer = 0f;
        Refresh(force: false);
    }

    /// <summary>
    /// Reads the stomach and draws it. There is no event for "something was swallowed", so the
    /// panel polls a few times a second instead of every frame.
    /// </summary>
    private void Refresh(bool force)
    {
        VoreStomach? stomach = Stomach();
        // Hidden with no stomach, an empty one, or a HUD the user has hidden.
        bool show = stomach != null && stomach.Count > 0 && !Hud.IsUserHidden();

        if (_panel == null) return;
        if (_panel.gameObject.activeSelf != show) _panel.gameObject.SetActive(show);
        // Reset so the row count is rebuilt when the panel shows again.
        if (!show) { _shownCount = -1; return; }

        IReadOnlyList<SwallowedCreature> contents = stomach!.Contents;
        IReadOnlyList<ZDOID> guests = stomach.GuestIds;
        // Guests take the first rows, and creatures take the rows after them.
        int total = contents.Count + guests.Count;

        // The pool is only resized when the count changes. The texts below are rewritten on every
        // refresh.
        if (force || total != _shownCount)
        {
            _shownCount = total;
            EnsureRows(total);
        }

        _weight!.text = L.Get("vorehalla_hud_weight", ("weight", stomach.TotalWeight.ToString("0")));
        _volume!.text = L.Get("vorehalla_hud_volume",
            ("volume", stomach.TotalVolume.ToString("0.#")),
            ("max", VoreStomach.VolumeMax.ToString("0.#")));
        _biggest!.text = L.Get("vorehalla_hud_biggest", ("biggest", VoreSkill.Prey.ToString("0.#")));

        string key = VorehallaPlugin.Instance != null ? VorehallaPlugin.Instance.CfgReleaseKey.Value.ToString() : "?";
        _buttonLabel!.text = L.Get("vorehalla_hud_release", ("key", key));

        // Newest first within each group; players held inside lead, creatures follow.
        ZNetScene? scene = ZNetScene.instance;
        // Read from the end, newest first: with 3 guests, row 0 shows guests[2].
        for (int i = 0; i < guests.Count; i++)
        {
            Row row = _rows[i];
            // A guest not found in the scene still gets a row, shown unnamed with 0 health and an
            // empty bar.
            GameObject? go = scene != null ? scene.FindInstance(guests[guests.Count - 1 - i]) : null;
            Player? player = go != null ? go.GetComponent<Player>() : null;

            row.Name.text = player != null ? player.GetPlayerName() : L.Get("vorehalla_hud_unnamed");
            float hp = player != null ? Mathf.Max(0f, player.GetHealth()) : 0f;
            // A floor of 1 keeps the division defined. For example, 30 of 120 health gives a fill
            // of 0.25.
            float max = player != null ? Mathf.Max(1f, player.GetMaxHealth()) : 1f;
            row.Health.text = hp.ToString("0.0");
            row.Fill.fillAmount = Mathf.Clamp01(hp / max);
            // Cleared because a pooled row may still hold a creature's icon.
            row.Icon.sprite = null;
            row.Icon.enabled = false;
        }

        for (int i = 0; i < contents.Count; i++)
        {
            SwallowedCreature entry = contents[contents.Count - 1 - i];
            Row row = _rows[guests.Count + i];

            row.Name.text = DisplayName(entry);
            row.Health.text = Mathf.Max(0f, entry.Health).ToString("0.0");
            // The fill is the creature's health as it is now.
            row.Fill.fillAmount = entry.HealthFraction;

            Sprite? icon = IconFor(entry.PrefabHash);
            row.Icon.sprite = icon;
            row.Icon.enabled = icon != null;
        }
    }

    private void EnsureRows(int count)
    {
        while (_rows.Count < count) _rows.Add(MakeRow());
        // Extra rows are hidden, not destroyed, so the pool never shrinks.
        for (int i = 0; i < _rows.Count; i++) _rows[i].Root.SetActive(i < count);
    }

    private void ReleaseTop()
    {
        VoreStomach? stomach = Stomach();
        // Redrawn at once so the released entry leaves now, not at the next poll.
        if (stomach != null && stomach.TryReleaseTop()) Refresh(force: true);
    }

    #endregion

    #region lookup

    private static VoreStomach? Stomach()
        => Player.m_localPlayer != null ? Player.m_localPlayer.GetComponent<VoreStomach>() : null;

    /// <summary>
    /// The name the game shows for the creature, in the local language, falling back to the
    /// prefab name.
    /// </summary>
    private static string DisplayName(SwallowedCreature entry)
    {
        string? token = entry.NameToken;
        if (!string.IsNullOrEmpty(token) && Localization.instance != null)
        {
            string localized = Localization.instance.Localize(token!);
            // An empty result falls back to the prefab name as well.
            if (!string.IsNullOrEmpty(localized)) return localized;
        }
        return entry.Prefab;
    }

    /// <summary>
    /// The icon of whatever the creature was taken as.
    ///
    /// A prefab that is an item keeps its own icon. Otherwise the row reaches for the trophy
    /// named after the prefab, and failing that for the trophy of the prefab its alias points to.
    /// </summary>
    private static Sprite? IconFor(int prefabHash)
    {
        ZNetScene? scene = ZNetScene.instance;
        GameObject? prefab = scene != null ? scene.GetPrefab(prefabHash) : null;
        if (prefab == null) return null;

        Sprite? own = IconOf(prefab);
        if (own != null) return own;

        ObjectDB? db = ObjectDB.instance;
        if (db == null) return null;

        // For example, a prefab named "Boar" looks up "TrophyBoar".
        Sprite? trophy = IconOf(db.GetItemPrefab("Trophy" + prefab.name));
        if (trophy != null) return trophy;

        return PrefabAliases.TryGet(prefabHash, out PrefabAliases.Alias alias)
            ? IconOf(db.GetItemPrefab("Trophy" + alias.SourcePrefab))
            : null;
    }

    private static Sprite? IconOf(GameObject? prefab)
    {
        ItemDrop? item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        Sprite[]? icons = item?.m_itemData?.m_shared?.m_icons;
        // Only the first icon is used.
        return icons != null && icons.Length > 0 ? icons[0] : null;
    }

    #endregion

    #region ui helpers

    private static RectTransform MakeRect(string name, RectTransform parent)
    {
        GameObject go = new(name, typeof(RectTransform));
        RectTransform rect = (RectTransform)go.transform;
        rect.SetParent(parent, false);
        // Scale reset to one so the parent's scale is not applied twice.
        rect.localScale = Vector3.one;
        return rect;
    }

    private static Image AddImage(GameObject go, Color color)
    {
        Image image = go.AddComponent<Image>();
        image.color = color;
        // Panels and rows block clicks to what lies beneath. The texts turn this off.
        image.raycastTarget = true;
        return image;
    }

    private TMP_Text MakeText(RectTransform parent, string name, float size, FontStyles style, Color color, TextAlignmentOptions align)
    {
        RectTransform holder = MakeRect(name, parent);
        TextMeshProUGUI text = holder.gameObject.AddComponent<TextMeshProUGUI>();
        // Without the HUD's font, TextMeshPro's default is kept.
        if (_font != null) text.font = _font;
        text.fontSize = size;
        text.fontStyle = style;
        text.color = color;
        text.alignment = align;
        text.raycastTarget = false;
        return text;
    }

    private static Sprite FlatSprite()
    {
        if (_flat != null) return _flat;
        // The 1x1 white texture takes its colour from each Image's tint.
        Texture2D texture = new(1, 1, TextureFormat.RGBA32, mipChain: false);
        texture.SetPixel(0, 0, Color.white);
        texture.Apply();
        _flat = Sprite.Create(texture, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f));
        return _flat;
    }

    private static void SetHeight(RectTransform rect, float height)
    {
        LayoutElement layout = rect.gameObject.AddComponent<LayoutElement>();
        layout.preferredHeight = height;
        layout.minHeight = height;
    }

    private static void SetWidth(RectTransform rect, float width)
    {
        // SetWidth and Flexible reuse an existing LayoutElement, so either can follow SetHeight or
        // SetSize on one object.
        LayoutElement layout = rect.gameObject.GetComponent<LayoutElement>() ?? rect.gameObject.AddComponent<LayoutElement>();
        layout.preferredWidth = width;
        layout.minWidth = width;
    }

    private static void SetSize(RectTransform rect, float width, float height)
    {
        LayoutElement layout = rect.gameObject.AddComponent<LayoutElement>();
        layout.preferredWidth = width;
        layout.minWidth = width;
        layout.preferredHeight = height;
        layout.minHeight = height;
    }

    private static void Flexible(RectTransform rect, float weight)
    {
        LayoutElement layout = rect.gameObject.GetComponent<LayoutElement>() ?? rect.gameObject.AddComponent<LayoutElement>();
        // With weight 1 beside fixed-width siblings, this element takes all the leftover width.
        layout.flexibleWidth = weight;
    }

    private static void Stretch(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
    }

    #endregion

    private sealed class Row
    {
        /// <summary>
        /// Every field is set in MakeRow; null! only covers the moment before that.
        /// </summary>
        public GameObject Root = null!;
        public Image Fill = null!;
        public Image Icon = null!;
        public TMP_Text Name = null!;
        public TMP_Text Health = null!;
    }
}
