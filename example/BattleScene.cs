// The battle scene's field: twelve nodes, each with a Hud, a Mask and an AudioSource.
using UnityEngine;
using War.Battle;

static class BattleScene
{
    public static BattleActorManager Field()
    {
        var field = new GameObject("Field").AddComponent<BattleActorManager>();
        for (int i = 0; i < 12; i++) {
            var node = new GameObject("Node" + i).AddComponent<BattleActorNode>();
            node.transform.SetParent(field.transform);
            node.transform.localPosition = new Vector3(i % 3, i / 6 == 0 ? 2 - i / 3 : -1 - (i - 6) / 3, 0);
            node.gameObject.AddComponent<AudioSource>();
            node.Mask = new GameObject("Mask" + i);
            node.Mask.transform.SetParent(node.transform);
            node.Hud = new GameObject("Hud" + i).AddComponent<Hud>();
            node.Hud.transform.SetParent(node.transform);
            field.nodeList.Add(node);
        }
        return field;
    }

    public static GameObject Actor(string name)
    {
        var actor = new GameObject(name);
        actor.AddComponent<Animator>();
        actor.AddComponent<SpriteRenderer>();
        var shadow = new GameObject(name + " shadow");
        shadow.AddComponent<SpriteRenderer>();
        shadow.transform.SetParent(actor.transform);
        return actor;
    }
}
