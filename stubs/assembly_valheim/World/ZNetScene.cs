// Stand-in for Valheim's ZNetScene and ObjectDB (not the real game): the host's prefabs by name hash,
// and the live networked instances by ZDO.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Unlike Valheim's ZNetScene, whose prefab list is filled in on the scene object, this stub builds
/// its prefabs in code with StandInPrefabs.Build; its Update also never creates objects for nearby
/// ZDOs. It only drops instances whose ZDO is no longer valid.
/// </summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        foreach (GameObject prefab in StandInPrefabs.Build())
        {
            m_prefabs.Add(prefab);
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Destroys the instances whose ZDO was destroyed; the owned ones write their place to their ZDO.</summary>
    void Update()
    {
        var gone = new List<ZDO>();
        foreach (KeyValuePair<ZDO, ZNetView> pair in m_instances)
        {
            if (!pair.Key.IsValid()) gone.Add(pair.Key);
            else if (pair.Value && pair.Key.IsOwner())
            {
                pair.Key.SetPosition(pair.Value.transform.position);
                pair.Key.SetRotation(pair.Value.transform.rotation);
            }
        }
        foreach (ZDO zdo in gone)
        {
            ZNetView view = m_instances[zdo];
            m_instances.Remove(zdo);
            if (view) Object.Destroy(view.gameObject);
        }
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    public void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    public void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);

    public GameObject FindInstance(ZDO zdo) =>
        zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view ? view.gameObject : null;

    public GameObject FindInstance(ZDOID id) => ZDOMan.instance != null ? FindInstance(ZDOMan.instance.GetZDO(id)) : null;

    /// <summary>Destroys the object, and its ZDO when this peer owns it.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view && view.m_zdo != null)
        {
            ZDO zdo = view.m_zdo;
            m_instances.Remove(zdo);
            view.m_zdo = null;
            if (zdo.IsOwner()) ZDOMan.instance?.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    /// <summary>Takes the item prefabs (those with an ItemDrop) of the scene's prefabs.</summary>
    public void Awake()
    {
        instance = this;
        List<GameObject> prefabs = ZNetScene.instance ? ZNetScene.instance.m_prefabs : StandInPrefabs.Build();
        foreach (GameObject prefab in prefabs)
        {
            if (!prefab.GetComponent<ItemDrop>()) continue;
            m_items.Add(prefab);
            m_itemByHash[prefab.name.GetStableHashCode()] = prefab;
        }
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject item) ? item : null;
}
