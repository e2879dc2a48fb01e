// Stand-in for Valheim's menus, HUD, skills window, input bindings, camera and helpers (not the real game).
// The UI objects are built by StandInWorld; each class does only what its members say.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    public TMP_Text m_healthText;
    public bool m_userHidden;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Shows the local player's health, as the game's HUD does each frame.</summary>
    void Update()
    {
        if (Player.m_localPlayer != null) m_healthText.text = Mathf.CeilToInt(Player.m_localPlayer.GetHealth()).ToString();
    }

    public static bool IsUserHidden() => instance != null && instance.m_userHidden;
}

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public TMP_Text m_versionLabel;
    public GameObject m_mainMenu;
    public GameObject m_menuList;
    public string m_version = "0.0.0 (stand-in)";

    void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        // The label uses the fixed m_version field here, unlike Valheim, which shows its own build
        // version string.
        m_versionLabel.text = "Version " + m_version;
        m_mainMenu.SetActive(true);
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public class GuiBar : MonoBehaviour
{
    public RectTransform m_bar;
    public float m_width = 100f;
    public float m_value;

    /// <summary>Fills the bar to <paramref name="v"/> (0..1) of its width.</summary>
    public void SetValue(float v)
    {
        m_value = Mathf.Clamp01(v);
        if (m_bar != null) m_bar.sizeDelta = new Vector2(m_width * m_value, m_bar.sizeDelta.y);
    }
}

public class SkillsDialog : MonoBehaviour
{
    public RectTransform m_listRoot;
    public float m_spacing = 32f;
    public GameObject m_elementPrefab;
    public TMP_Text m_totalSkillText;
    List<GameObject> m_elements = new List<GameObject>();

    /// <summary>Opens the window with one element per skill of the player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Player player)
    {
        gameObject.SetActive(true);
        foreach (GameObject element in m_elements) Object.Destroy(element);
        m_elements.Clear();
        Skills skills = player.GetSkills();
        List<Skills.Skill> list = skills.GetSkillList();
        float total = 0f;
        for (int i = 0; i < list.Count; i++)
        {
            Skills.Skill skill = list[i];
            GameObject element = Object.Instantiate(m_elementPrefab, m_listRoot);
            element.SetActive(true);
            ((RectTransform)element.transform).anchoredPosition = new Vector2(0f, -i * m_spacing);
            float level = skills.GetSkillLevel(skill.m_info.m_skill);
            Utils.FindChild(element.transform, "name").GetComponent<TMP_Text>().text =
                Localization.instance.Localize("$skill_" + skill.m_info.m_skill.ToString().ToLower());
            Utils.FindChild(element.transform, "leveltext").GetComponent<TMP_Text>().text = ((int)skill.m_level).ToString();
            TMP_Text bonus = Utils.FindChild(element.transform, "bonustext").GetComponent<TMP_Text>();
            bonus.gameObject.SetActive(level != Mathf.Floor(skill.m_level));
            bonus.text = (level - skill.m_level).ToString("+0");
            Utils.FindChild(element.transform, "levelbar_total").GetComponent<GuiBar>().SetValue(level / 100f);
            m_elements.Add(element);
            total += skill.m_level;
        }
        m_listRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, list.Count * m_spacing);
        m_totalSkillText.text = "Total: " + total.ToString("0");
        if (m_elements.Count > 0) SnapTo((RectTransform)m_elements[0].transform);
    }

    /// <summary>Closes the window on Escape.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape)) OnClose();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnClose()
    {
        gameObject.SetActive(false);
    }

    /// <summary>Scrolls the list so that <paramref name="target"/> is in view.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SnapTo(RectTransform target)
    {
        ScrollRect scroll = GetComponentInChildren<ScrollRect>(true);
        float height = m_listRoot.rect.height;
        if (scroll == null || height <= m_spacing) return;
        scroll.verticalNormalizedPosition = 1f - Mathf.Clamp01(-target.anchoredPosition.y / (height - m_spacing));
    }
}

/// <summary>Input bindings by name, with a keyboard path each.</summary>
public class ZInput
{
    public static ZInput instance;
    public Dictionary<string, ButtonDef> m_buttons = new Dictionary<string, ButtonDef>();

    public class ButtonDef
    {
        public string m_name;
        public string m_path;
        public string m_gamepadPath = "";

        public string GetActionPath(bool keyboard) => keyboard ? m_path : m_gamepadPath;
        public void Rebind(string newPath) => m_path = newPath;
    }

    /// <summary>Creates the input with its default buttons, then loads the saved bindings.</summary>
    public static void Initialize()
    {
        instance = new ZInput();
        instance.AddButton("AutoPickup", KeyToPath(Key.V), false, true, true, 0f, 0f);
        instance.Load();
    }

    /// <summary>
    /// This stub keeps only the name and path. The alt-key, hint, rebindable and repeat arguments
    /// are ignored, unlike Valheim, which stores them on the ButtonDef.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ButtonDef AddButton(string name, string path, bool altKey, bool showHints, bool rebindable, float repeatDelay, float repeatInterval)
    {
        var def = new ButtonDef { m_name = name, m_path = path };
        m_buttons[name] = def;
        return def;
    }

    /// <summary>Applies the bindings saved in the preferences.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load()
    {
        foreach (ButtonDef def in m_buttons.Values)
        {
            string saved = PlatformPrefs.GetString("key_" + def.m_name, "");
            if (saved != "") def.Rebind(saved);
        }
    }

    public static bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);
    public static string KeyToPath(Key key) => "<Keyboard>/" + key.ToString().ToLower();
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance = 4f;
    public float m_height = 2f;

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    void LateUpdate()
    {
        GetCameraPosition(Time.deltaTime, out Vector3 pos, out Quaternion rot);
        transform.position = pos;
        transform.rotation = rot;
    }

    /// <summary>Behind and above the local player, looking at the head height; still without one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetCameraPosition(float dt, out Vector3 pos, out Quaternion rot)
    {
        // dt is never read in this stub, and the pose is set at once each frame. Valheim uses the
        // frame time to smooth the camera's motion and also checks for collisions.
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            pos = transform.position;
            rot = transform.rotation;
            return;
        }
        Vector3 eye = player.transform.position + Vector3.up * m_height;
        pos = eye - player.transform.forward * m_distance;
        rot = Quaternion.LookRotation(eye - pos);
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }

    /// <summary>The first descendant with the name, searched depth first.</summary>
    public static Transform FindChild(Transform aParent, string aName)
    {
        foreach (Transform child in aParent)
        {
            if (child.name == aName) return child;
            Transform found = FindChild(child, aName);
            if (found != null) return found;
        }
        return null;
    }

    public static Transform GetBoneTransform(Animator animator, HumanBodyBones humanBone) => animator.GetBoneTransform(humanBone);

    public static float LengthXZ(Vector3 v) => Mathf.Sqrt(v.x * v.x + v.z * v.z);

    public static float DistanceXZ(Vector3 v0, Vector3 v1) => LengthXZ(v1 - v0);
}
