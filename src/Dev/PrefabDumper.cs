/*
 * Writes one semicolon-separated row for every scene prefab that has any renderer. Each row holds
 * the prefab's display name, component kinds, renderer and particle counts, triangle total, size,
 * and first materials and shaders, and the rows are sorted and saved under dump beside the
 * assembly. Describe measures only readable meshes: TransformBounds carries each mesh's bounds
 * into the prefab root's space, and the results are merged into one box. DescribeMaterials is a
 * separate, lazily yielded listing of one prefab's shader properties and component structure. Both
 * entry points need ZNetScene.instance and return an empty result or a message without it.
 */
namespace Vorehalla.Dev;

using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Dumps everything drawn that the scene knows how to spawn, with its
/// size and its materials' shader properties.
/// </summary>
internal static class PrefabDumper
{
    // Everything the scene can spawn, measured in its own space. Bounds
    // are per prefab rather than per object.
    internal static (string File, int Rows) Run()
    {
        var scene = ZNetScene.instance;
        // Outside the world, the result is an empty path and zero rows.
        if (scene == null) return ("", 0);

        var rows = new List<string>();
        foreach (var prefab in scene.m_prefabs)
        {
            if (prefab == null) continue;
            var renderers = prefab.GetComponentsInChildren<Renderer>(true);
            // Particle renderers are split out and counted in their own column, not measured as
            // mesh.
            var visible = renderers.Where(r => r is not ParticleSystemRenderer).ToArray();
            // The check is on all renderers, so a prefab with only particle renderers still gets a
            // row with 0 renderers.
            if (renderers.Length == 0) continue;
            rows.Add(Describe(prefab, visible, renderers.Length - visible.Length));
        }
        // Each row starts with the prefab name, so sorting whole rows orders them by name.
        rows.Sort();

        var file = Write("prefabs.csv",
                "prefab;name;kinds;renderers;particles;triangles;"
                + "size_x;size_y;size_z;readable;materials;shaders", rows);

        VorehallaPlugin.Log.LogInfo($"Prefab dump: {rows.Count} visible -> {file}");
        return (file, rows.Count);
    }

    // The header and the rows into dump/ beside the assembly; the file's path.
    internal static string Write(string name, string header, List<string> rows)
    {
        // If GetDirectoryName gives null, the folder falls back to "." joined with "dump".
        var directory = Path.Combine(
            Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? ".",
            "dump");
        Directory.CreateDirectory(directory);
        var file = Path.Combine(directory, name);

        // false overwrites the file. The using block closes it before the path is returned.
        using (var writer = new StreamWriter(file, false, new UTF8Encoding(true)))
        {
            writer.WriteLine(header);
            foreach (var row in rows) writer.WriteLine(row);
        }
        return file;
    }

    // One row: names, kinds, counts, size and the first materials and
    // shaders.
    private static string Describe(GameObject prefab, Renderer[] renderers, int particles)
    {
        // Only readable meshes can be measured; the rest still listed.
        var bounds = new Bounds();
        // The first box replaces the default one instead of being merged into it; merging into the
        // default would pull the origin into every prefab's size.
        var boundsOn = false;
        var triangles = 0;
        // This stays 1 unless some mesh is unreadable, and renderers without a mesh leave it
        // unchanged.
        var readable = true;

        foreach (var renderer in renderers)
        {
            var mesh = MeshOf(renderer);
            if (mesh == null) continue;
            // Unreadable meshes add nothing to the triangle count or the size, so those columns
            // cover only the readable part.
            if (!mesh.isReadable) { readable = false; continue; }

            // triangles holds the indices of all submeshes together, three per triangle.
            triangles += mesh.triangles.Length / 3;
            var local = TransformBounds(mesh.bounds, prefab.transform, renderer.transform);
            if (!boundsOn) { bounds = local; boundsOn = true; }
            else bounds.Encapsulate(local);
        }

        // The first few, not all — a creature can carry dozens and the
        // point of the column is recognising it, not cataloguing it.
        var materials = prefab.GetComponentsInChildren<Renderer>(true)
            .SelectMany(r => r.sharedMaterials)
            .Where(m => m != null)
            .Select(m => m.name)
            .Distinct()
            .Take(6)
            .ToArray();
        // Unlike the counts, materials and shaders are taken from every renderer, particles
        // included. They are distinct names in renderer order, capped at six materials and four
        // shaders.
        var shaders = prefab.GetComponentsInChildren<Renderer>(true)
            .SelectMany(r => r.sharedMaterials)
            .Where(m => m?.shader != null)
            .Select(m => m.shader.name)
            .Distinct()
            .Take(4)
            .ToArray();

        // With no readable mesh, the box is still the default, so the size reads 0 on each axis.
        var size = bounds.size;
        // Fields follow the header's twelve columns in order. Numbers use the invariant culture so
        // the decimal mark doesn't change with the system's locale.
        return string.Join(";",
        [
            prefab.name,
            Clean(LocalizedName(prefab)),
            Clean(Kinds(prefab)),
            renderers.Length.ToString(CultureInfo.InvariantCulture),
            particles.ToString(CultureInfo.InvariantCulture),
            triangles.ToString(CultureInfo.InvariantCulture),
            size.x.ToString("0.##", CultureInfo.InvariantCulture),
            size.y.ToString("0.##", CultureInfo.InvariantCulture),
            size.z.ToString("0.##", CultureInfo.InvariantCulture),
            readable ? "1" : "0",
            Clean(string.Join(",", materials)),
            Clean(string.Join(",", shaders)),
        ]);
    }

    private static Mesh MeshOf(Renderer renderer)
    {
        return renderer is SkinnedMeshRenderer skinned
            ? skinned.sharedMesh
            : renderer.GetComponent<MeshFilter>()?.sharedMesh;
    }

    // Bounds are local to the mesh; the centre and each axis of the extents
    // are carried through both transforms into the prefab's own space, where
    // the axes' spans add up.
    private static Bounds TransformBounds(Bounds local, Transform root, Transform from)
    {
        // Example: extents (2, 1, 1) on a renderer turned 90° about Y. The x arm becomes (0, 0,
        // ±2) and the z arm (±1, 0, 0), so the spans sum to (1, 1, 2) and the size doubles to (2,
        // 2, 4). Scale is carried through the same way.
        var center = root.InverseTransformPoint(from.TransformPoint(local.center));
        var x = root.InverseTransformVector(from.TransformVector(new Vector3(local.extents.x, 0f, 0f)));
        var y = root.InverseTransformVector(from.TransformVector(new Vector3(0f, local.extents.y, 0f)));
        var z = root.InverseTransformVector(from.TransformVector(new Vector3(0f, 0f, local.extents.z)));
        return new Bounds(
            center,
            new Vector3(Mathf.Abs(x.x) + Mathf.Abs(y.x) + Mathf.Abs(z.x),
                        Mathf.Abs(x.y) + Mathf.Abs(y.y) + Mathf.Abs(z.y),
                        Mathf.Abs(x.z) + Mathf.Abs(y.z) + Mathf.Abs(z.z)) * 2f);
    }

    /// <summary>
    /// Runs lazily, so nothing is read until the caller enumerates the result.
    /// </summary>
    internal static IEnumerable<string> DescribeMaterials(string prefabName)
    {
        var scene = ZNetScene.instance;
        var prefab = scene != null ? scene.GetPrefab(prefabName) : null;
        if (prefab == null)
        {
            yield return $"prefab '{prefabName}' not found";
            yield break;
        }

        var renderers = prefab.GetComponentsInChildren<Renderer>(true);
        // Grouping by name keeps the first material of each name, so two different materials with
        // the same name show once.
        var materials = renderers
            .SelectMany(r => r.sharedMaterials)
            .Where(m => m != null)
            .GroupBy(m => m.name)
            .Select(g => g.First())
            .ToArray();

        yield return $"{prefabName}: materials {materials.Length}";
        foreach (var material in materials)
        {
            var shader = material.shader;
            yield return $"  {material.name} — shader "
                       + (shader != null ? shader.name : "none");
            if (shader == null) continue;

            var colors = new List<string>();
            var rest = new List<string>();
            for (var i = 0; i < shader.GetPropertyCount(); i++)
            {
                var name = shader.GetPropertyName(i);
                var type = shader.GetPropertyType(i);
                // Colour properties show their current value, while the others show only their
                // name, and at most 18 of those are listed.
                if (type == ShaderPropertyType.Color)
                    colors.Add($"{name}={material.GetColor(name)}");
                else
                    rest.Add(name);
            }

            yield return "    colors: " + (colors.Count > 0 ? string.Join("  ", colors) : "none");
            yield return "    other: " + string.Join(" ", rest.Take(18));
        }

        yield return "structure:";
        // The root and inactive children are included; null components are dropped, and nodes with
        // nothing but a Transform are skipped.
        foreach (var child in prefab.GetComponentsInChildren<Transform>(true))
        {
            var parts = child.GetComponents<Component>()
                .Where(c => c != null && c is not Transform)
                .Select(c => c.GetType().Name)
                .ToArray();
            if (parts.Length == 0) continue;
            yield return $"  {child.name}: {string.Join(", ", parts)}";
        }
    }

    private static string Kinds(GameObject prefab)
    {
        var kinds = new List<string>();
        if (prefab.GetComponent<Piece>() != null) kinds.Add("Piece");
        if (prefab.GetComponent<WearNTear>() != null) kinds.Add("WearNTear");
        if (prefab.GetComponent<Destructible>() != null) kinds.Add("Destructible");
        if (prefab.GetComponent<MineRock5>() != null) kinds.Add("MineRock");
        if (prefab.GetComponent<Pickable>() != null) kinds.Add("Pickable");
        if (prefab.GetComponent<Character>() != null) kinds.Add("Character");
        if (prefab.GetComponent<ItemDrop>() != null) kinds.Add("Item");
        if (prefab.GetComponent<Container>() != null) kinds.Add("Container");
        if (prefab.GetComponent<Light>() != null) kinds.Add("Light");
        // Every kind but Collider is checked on the root only, while colliders are searched
        // through inactive children too.
        if (prefab.GetComponentInChildren<Collider>(true) != null) kinds.Add("Collider");
        return string.Join(" ", kinds);
    }

    // The name a player would see. Pieces and items carry language
    // keys, which are resolved when the localization is up.
    internal static string LocalizedName(GameObject prefab)
    {
        // ?? moves on only for null, so an empty Piece name ends the chain and gives "".
        var name = prefab.GetComponent<Piece>()?.m_name
                ?? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name
                ?? prefab.GetComponent<Character>()?.m_name;
        if (string.IsNullOrEmpty(name)) return "";
        // Before localization is ready, the raw language key is returned as it is.
        return Localization.instance != null ? Localization.instance.Localize(name) : name;
    }

    internal static string Clean(string value)
    {
        // Semicolons become commas and newlines become spaces, so a value can't split a field or a
        // row.
        return string.IsNullOrEmpty(value)
            ? ""
            : value.Replace(';', ',').Replace('\n', ' ');
    }
}
