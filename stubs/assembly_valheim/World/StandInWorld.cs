// Stand-in for Valheim's scenes (not the real game): the start menu and a world's scene objects, built in
// plain code, and the local player's spawn from its character file (again after a death or on leaving and
// entering), so the example and the tests start the same way.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class StandInWorld
{
    public static SkillsDialog SkillsWindow;

    /// <summary>The local character's file, as the game's player profile keeps it between sessions.</summary>
    static byte[] s_characterFile;

    /// <summary>Starts the game's input and texts and opens the main menu, then runs a frame.</summary>
    public static FejdStartup OpenMenu()
    {
        if (ZInput.instance == null) ZInput.Initialize();
        _ = Localization.instance;
        GameObject root = Ui("Menu", null, new Vector2(1920f, 1080f));
        root.SetActive(false);
        var menu = root.AddComponent<FejdStartup>();
        menu.m_mainMenu = Ui("MainMenu", root.transform, new Vector2(1920f, 1080f));
        GameObject logo = Ui("logo", menu.m_mainMenu.transform, new Vector2(700f, 300f));
        ((RectTransform)logo.transform).anchoredPosition = new Vector2(0f, 300f);
        logo.AddComponent<Image>().sprite =
            Sprite.Create(new Texture2D(4, 4, TextureFormat.RGBA32, mipChain: false), new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
        menu.m_menuList = Ui("MenuList", menu.m_mainMenu.transform, new Vector2(300f, 400f));
        Text("Start", menu.m_menuList.transform, "Start game", new TMP_FontAsset { name = "Norsebold" });
        menu.m_versionLabel = Text("Version", root.transform, "", Body());
        root.SetActive(true);
        Frames.Step();
        return menu;
    }

    /// <summary>Leaves the menu and makes the world's scene objects, spawns the local player at the start
    /// temple and runs a frame.</summary>
    public static Player EnterWorld(int seed = 1)
    {
        if (FejdStartup.instance) Object.Destroy(FejdStartup.instance.gameObject);
        if (ZInput.instance == null) ZInput.Initialize();
        _ = Localization.instance;
        new WorldGenerator(seed);

        var main = new GameObject("_GameMain");
        main.AddComponent<ZNet>();
        main.AddComponent<ZNetScene>();
        main.AddComponent<ObjectDB>();
        main.AddComponent<Game>();

        var environment = new GameObject("_Environment");
        var sun = new GameObject("Directional Light");
        sun.transform.SetParent(environment.transform, false);
        sun.transform.rotation = Quaternion.Euler(50f, -30f, 0f);
        Light light = sun.AddComponent<Light>();
        light.type = LightType.Directional;
        environment.AddComponent<EnvMan>().m_dirLight = light;
        environment.AddComponent<ZoneSystem>();
        new GameObject("_SpawnSystem").AddComponent<SpawnSystem>();

        GameObject gui = Ui("GUI", null, new Vector2(1920f, 1080f));
        gui.AddComponent<MessageHud>();
        GameObject hudObject = Ui("Hud", gui.transform, new Vector2(1920f, 1080f));
        hudObject.SetActive(false);
        var hud = hudObject.AddComponent<Hud>();
        hud.m_rootObject = Ui("hudroot", hudObject.transform, new Vector2(1920f, 1080f));
        hud.m_healthText = Text("HealthText", hud.m_rootObject.transform, "", Body());
        hudObject.SetActive(true);
        SkillsWindow = BuildSkillsDialog(gui.transform);
        new GameObject("Console").AddComponent<Console>();
        new GameObject("Main Camera").AddComponent<GameCamera>();

        ZoneSystem.instance.GetLocationIcon("StartTemple", out Vector3 spawnPoint);
        Player player = SpawnPlayer(spawnPoint);
        Frames.Step();
        return player;
    }

    /// <summary>The local player as the game spawns it: from the prefab, with the character file's data loaded.</summary>
    static Player SpawnPlayer(Vector3 spawnPoint)
    {
        GameObject playerObject = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), spawnPoint, Quaternion.identity);
        var player = playerObject.GetComponent<Player>();
        Player.m_localPlayer = player;
        if (s_characterFile != null) player.Load(new ZPackage(s_characterFile));
        player.OnSpawned(false);
        return player;
    }

    /// <summary>The local player leaves the world and spawns again: its data saved to the character file, the body
    /// removed, a new one spawned from the file; after a death at the start temple, else where it left. The world's
    /// objects stay.</summary>
    public static Player Respawn(bool afterDeath)
    {
        Player old = Player.m_localPlayer;
        var file = new ZPackage();
        old.Save(file);
        s_characterFile = file.GetArray();
        Vector3 spawnPoint = old.transform.position;
        // Only the start temple is used after a death, whereas the game uses a bed's spawn point
        // when one is set.
        if (afterDeath) ZoneSystem.instance.GetLocationIcon("StartTemple", out spawnPoint);
        ZNetScene.instance.Destroy(old.gameObject);
        return SpawnPlayer(spawnPoint);
    }

    /// <summary>Runs one line in the game's console.</summary>
    public static void Type(string line) => Console.instance.TryRunCommand(line);

    /// <summary>Opens the skills window for the local player.</summary>
    public static SkillsDialog OpenSkills()
    {
        SkillsWindow.Setup(Player.m_localPlayer);
        return SkillsWindow;
    }

    static SkillsDialog BuildSkillsDialog(Transform parent)
    {
        GameObject root = Ui("SkillsDialog", parent, new Vector2(600f, 700f));
        root.SetActive(false);
        var dialog = root.AddComponent<SkillsDialog>();
        GameObject scroll = Ui("Scroll", root.transform, new Vector2(560f, 560f));
        scroll.AddComponent<ScrollRect>();
        dialog.m_listRoot = TopRow(Ui("ListRoot", scroll.transform, new Vector2(0f, 0f)));
        dialog.m_totalSkillText = Text("TotalSkill", root.transform, "", Body());

        GameObject holder = Ui("Prefabs", root.transform, Vector2.zero);
        holder.SetActive(false);
        GameObject element = Ui("SkillElement", holder.transform, new Vector2(0f, 26f));
        TopRow(element);
        Text("name", element.transform, "", Body());
        Text("leveltext", element.transform, "", Body());
        Text("bonustext", element.transform, "", Body());
        GameObject bar = Ui("levelbar_total", element.transform, new Vector2(200f, 8f));
        var guiBar = bar.AddComponent<GuiBar>();
        guiBar.m_width = 200f;
        guiBar.m_bar = (RectTransform)Ui("bar", bar.transform, new Vector2(0f, 8f)).transform;
        dialog.m_elementPrefab = element;
        return dialog;
    }

    /// <summary>Anchored across the top of its parent, hanging down.</summary>
    static RectTransform TopRow(GameObject go)
    {
        var rect = (RectTransform)go.transform;
        rect.anchorMin = new Vector2(0f, 1f);
        rect.anchorMax = new Vector2(1f, 1f);
        rect.pivot = new Vector2(0.5f, 1f);
        return rect;
    }

    static TMP_FontAsset Body() => new TMP_FontAsset { name = "AveriaSansLibre-Bold" };

    static GameObject Ui(string name, Transform parent, Vector2 size)
    {
        var go = new GameObject(name, typeof(RectTransform));
        if (parent != null) go.transform.SetParent(parent, false);
        ((RectTransform)go.transform).sizeDelta = size;
        return go;
    }

    static TMP_Text Text(string name, Transform parent, string text, TMP_FontAsset font)
    {
        var label = Ui(name, parent, new Vector2(300f, 30f)).AddComponent<TextMeshProUGUI>();
        label.text = text;
        label.font = font;
        return label;
    }
}
