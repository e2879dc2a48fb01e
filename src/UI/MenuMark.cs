using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Vorehalla.UI;

/// <summary>Puts the mod's name and version above the main menu's logo.</summary>
internal static class MenuMark
{
    /// <summary>
    /// These fields are read only while Add builds the mark, so later changes do not affect a mark
    /// that already exists.
    /// </summary>
    public static string Text = "Vorehalla 1.0";

    /// <summary>Font size of the mark.</summary>
    public static float Size = 38f;

    /// <summary>Distance above the logo's drawn top edge, in pixels.</summary>
    public static float Gap = 6f;

    /// <summary>Without a logo, distance below the top edge of the main menu, in pixels.</summary>
    public static float Fallback = 70f;

    /// <summary>Alpha multiplier applied to the copied text colour.</summary>
    public static float Fade = 0.85f;

    private const string NodeName = "VH_MenuMark";
    private const string FontName = "Norsebold";

    /// <summary>
    /// Copies the version label, restyles it with the menu's own font and places it above the logo.
    /// Does nothing if the mark already exists.
    /// </summary>
    public static void Add(FejdStartup menu)
    {
        if (menu == null) return;
        TMP_Text version = menu.m_versionLabel;
        if (version == null)
        {
            VorehallaPlugin.Log.LogWarning("Menu mark: no version label — nothing to copy the body from.");
            return;
        }

        // Above the logo if there is one, otherwise below the top edge of the main menu.
        RectTransform logo = Logo(menu);
        // The mark becomes a sibling of the logo and shares its coordinate space. If the logo's
        // parent is not a RectTransform, root is null and nothing is placed.
        RectTransform root = logo != null ? logo.parent as RectTransform : Screen(menu);
        if (root == null)
        {
            VorehallaPlugin.Log.LogWarning("Menu mark: found nowhere to place it.");
            return;
        }

        // Find looks only at direct children, so the guard relies on the mark always being
        // parented directly to root.
        if (root.Find(NodeName) != null) return; // already built once

        // The copy inherits the label's text component and layout; it is activated in case the
        // label itself is inactive.
        GameObject node = UnityEngine.Object.Instantiate(version.gameObject, root);
        node.name = NodeName;
        node.SetActive(true);

        TMP_Text text = node.GetComponent<TMP_Text>();
        if (text == null)
        {
            // Destroy takes effect at the end of the frame, so a second Add in the same frame
            // still finds the node by name and returns early.
            UnityEngine.Object.Destroy(node);
            VorehallaPlugin.Log.LogWarning("Menu mark: copy has no text — wrong thing copied.");
            return;
        }

        TMP_Text body = Style(menu, out string whose);
        text.text = Text;
        text.enableAutoSizing = false;
        text.fontSize = Size;
        text.alignment = TextAlignmentOptions.Center;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.richText = false;
        if (body != null)
        {
            text.font = body.font;
            text.fontSharedMaterial = body.fontSharedMaterial;
            text.color = Dim(body.color);
        }
        else
        {
            text.color = Dim(version.color);
        }
        Place(node.GetComponent<RectTransform>(), root, logo);
        VorehallaPlugin.Log.LogInfo($"Menu mark: '{Text}' placed " +
                             (logo != null ? $"above logo '{logo.name}'" : "below the top edge of the screen") + ", font " + whose + ".");
    }

    private static void Place(RectTransform rect, RectTransform under, RectTransform logo)
    {
        if (rect == null) return;
        rect.localScale = Vector3.one;
        rect.localRotation = Quaternion.identity;
        // With the anchor at the parent's top centre and the pivot at the bottom centre,
        // anchoredPosition sets the mark's bottom edge. Gap is therefore the space between the
        // logo's top and the mark.
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1f);
        rect.pivot = new Vector2(0.5f, 0f);
        rect.sizeDelta = new Vector2(900f, 70f);

        Rect size = under.rect;
        // This is the anchor point in under's local space; subtracting it turns a local point into
        // an anchoredPosition. For example, rect xMin -960, width 1920, yMax 540 gives (0, 540); a
        // logo top at (0, 400) with Gap 6 gives (0, -134).
        Vector2 anchor = new(size.xMin + (size.width * 0.5f), size.yMax);
        if (logo == null || !Top(logo, under, out Vector2 top))
        {
            // This sets the mark's bottom edge Fallback pixels below the top edge.
            rect.anchoredPosition = new Vector2(0f, -Fallback);
            return;
        }

        rect.anchoredPosition = new Vector2(top.x, top.y + Gap) - anchor;
    }

    /// <summary>
    /// The top of what the logo actually draws, in the local space of <paramref name="under"/>: its centre
    /// plus half the drawn height, where 'preserveAspect' shrinks the height to the sprite's own ratio.
    /// </summary>
    private static bool Top(RectTransform logo, RectTransform under, out Vector2 top)
    {
        top = Vector2.zero;
        Image graphic = logo.GetComponent<Image>();
        if (graphic == null || graphic.sprite == null) return false;

        Vector3[] corners = new Vector3[4];
        logo.GetWorldCorners(corners);
        // Corners run bottom-left, top-left, top-right, bottom-right, so 0 and 2 are opposite
        // corners.
        Vector3 centre = (corners[0] + corners[2]) * 0.5f;
        float width = Vector3.Distance(corners[1], corners[2]);
        float height = Vector3.Distance(corners[0], corners[1]);
        if (height <= 0f) return false;

        Rect source = graphic.sprite.rect;
        float drawn = height;
        if (graphic.preserveAspect && source.height > 0f && source.width > 0f)
        {
            float ratio = source.width / source.height;
            // When the box is wider than the sprite, height limits the drawn size; otherwise width
            // does. For example, a box of 800×400 (ratio 2) with a sprite ratio of 4 draws 200
            // high.
            drawn = (width / height) > ratio ? height : (width / ratio);
        }

        Vector3 point = new(centre.x, centre.y + (drawn * 0.5f), centre.z);
        Vector3 local = under.InverseTransformPoint(point);
        top = new Vector2(local.x, local.y);
        return true;
    }

    /// <summary>
    /// The menu's own big logo: the largest active image in the main menu whose name contains 'logo'.
    /// </summary>
    private static RectTransform Logo(FejdStartup menu)
    {
        GameObject main = menu.m_mainMenu;
        if (main == null) return null;

        RectTransform best = null;
        float bestArea = 0f;
        foreach (Image graphic in main.GetComponentsInChildren<Image>(false))
        {
            if (graphic == null || graphic.sprite == null) continue;
            // Names are matched case-insensitively. Only active images are searched; on equal area
            // the first one found is kept.
            if (graphic.name.IndexOf("logo", StringComparison.OrdinalIgnoreCase) < 0) continue;

            RectTransform rect = graphic.transform as RectTransform;
            if (rect == null) continue;

            float area = rect.rect.width * rect.rect.height;
            if (area <= bestArea) continue;
            best = rect;
            bestArea = area;
        }

        return best;
    }

    /// <summary>The menu's own font — any text using the Norse bold font, otherwise the first text in the menu list.</summary>
    private static TMP_Text Style(FejdStartup menu, out string whose)
    {
        // This includes inactive texts, and the first match in hierarchy order wins.
        TMP_Text norse = menu.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(
            text => text != null && text.font != null && text.font.name.IndexOf(FontName, StringComparison.OrdinalIgnoreCase) >= 0);
        if (norse != null)
        {
            whose = $"'{norse.font.name}' (from label '{norse.name}')";
            return norse;
        }

        TMP_Text item = menu.m_menuList != null ? menu.m_menuList.GetComponentInChildren<TMP_Text>(true) : null;
        whose = item != null ? $"from menu items — '{(item.font != null ? item.font.name : "?")}'" : "from the version label";
        return item;
    }

    private static RectTransform Screen(FejdStartup menu) =>
        menu.m_mainMenu != null ? menu.m_mainMenu.transform as RectTransform : null;

    /// <summary>
    /// Fade is clamped to 0–1, so an alpha of 1 with the default 0.85 becomes 0.85.
    /// </summary>
    private static Color Dim(Color color) => new(color.r, color.g, color.b, color.a * Mathf.Clamp01(Fade));
}
