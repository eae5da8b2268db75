// The renderer scene: an object with child renderers and SkinnedMeshRendererHelper, used as the inspector does.
using System;
using System.Linq;
using UnityEngine;

static class RendererScene
{
    public static void Run()
    {
        var root = new GameObject("Actor");
        var helper = root.AddComponent<SkinnedMeshRendererHelper>();
        // Sorting orders come from name length: Body 4, Weapon 6, Shadow 6. Shadow is inactive, so
        // only lookups that include inactive objects see it.
        foreach (var name in new[] { "Body", "Weapon", "Shadow" }) {
            var child = new GameObject(name);
            child.transform.SetParent(root.transform);
            child.AddComponent<SpriteRenderer>().sortingOrder = name.Length;
            if (name == "Shadow") child.SetActive(false);
        }
        EngineLoop.Frame();
        Print("at start", root);

        Console.WriteLine("> Find All Mesh Renderer");
        helper.FindAllMeshRenderer();
        foreach (var entry in helper.list) Console.WriteLine("  list: " + entry.mr.name + " order " + entry.order);

        Console.WriteLine("> select Weapon, set its order to 42");
        // Found with inactive objects included, and must be a renderer under the root.
        helper.select = root.GetComponentsInChildren<Renderer>(true).First(r => r.name == "Weapon");
        helper.ChangeRenderer();
        // Edit is touched only after ChangeRenderer has run on the new selection.
        helper.Edit.order = 42;
        helper.Edit.ChangeOrder();
        Print("after ChangeOrder", root);

        Console.WriteLine("> Seq Sorter with SeqOrder " + helper.SeqOrder);
        helper.SeqSorter();
        Print("after SeqSorter", root);
    }

    static void Print(string when, GameObject root)
    {
        // Includes inactive renderers, so the hidden Shadow is printed too.
        Console.WriteLine(when + ": " + string.Join(", ", root.GetComponentsInChildren<Renderer>(true).Select(r => r.name + "=" + r.sortingOrder)));
    }
}
