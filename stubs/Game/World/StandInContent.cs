// Stand-in content (no counterpart in the host): the scene objects a world holds and the prefabs it
// can spawn, built in the current StandInEngine scene.
using System.Collections.Generic;
using UnityEngine;

public static class StandInContent
{
    // The prefabs of the active world.
    public static List<GameObject> Prefabs => ZNetScene.instance != null ? ZNetScene.instance.m_prefabs : null;

    // ZNet and ZoneSystem already exist (the world driver makes them); a dedicated server gets no
    // map, messages or camera, only the console its operator types into.
    public static void CreateSceneObjects(bool withPlayer)
    {
        bool dedicated = ZNet.instance != null && ZNet.instance.IsDedicated();
        // Templates sit under an inactive root: they never wake, their copies do.
        GameObject holder = new GameObject("_Prefabs");
        holder.SetActive(false);
        List<GameObject> prefabs = BuildPrefabs(holder.transform);
        GameObject sceneGo = new GameObject("_NetScene");
        sceneGo.SetActive(false);
        sceneGo.AddComponent<ZNetScene>().m_prefabs = prefabs;
        sceneGo.SetActive(true);
        new GameObject("_MonoUpdaters").AddComponent<MonoUpdaters>();
        new GameObject("_Game").AddComponent<Game>();
        new GameObject("_Console").AddComponent<Console>();
        if (!dedicated)
        {
            new GameObject("_MessageHud").AddComponent<MessageHud>();
            new GameObject("_Minimap").AddComponent<Minimap>();
            new GameObject("_GameCamera").AddComponent<GameCamera>();
        }
        if (!withPlayer)
            return;
        float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(Vector3.zero) : 0f;
        Player player = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), new Vector3(0f, ground, 0f), Quaternion.identity).GetComponent<Player>();
        PlayerProfile profile = Game.instance.GetPlayerProfile();
        player.m_name = profile.GetName();
        // The player's id goes on its character object, where the other peers read it.
        player.m_nview.GetZDO().Set(ZDOVars.s_playerID, profile.GetPlayerID());
        Player.m_localPlayer = player;
    }

    private static List<GameObject> BuildPrefabs(Transform holder)
    {
        List<GameObject> list = new List<GameObject>();

        GameObject go = Prefab(holder, list, "Player", ZDO.ObjectType.Prioritized, false);
        go.AddComponent<Rigidbody>();
        go.AddComponent<ZSyncTransform>();
        Player player = go.AddComponent<Player>();
        player.m_name = "Player";
        player.m_visual = Child(go, "Visual", Vector3.zero);
        go.AddComponent<VisEquipment>();
        Box(go, new Vector3(0f, 0.9f, 0f), new Vector3(0.6f, 1.8f, 0.6f));

        // A tameable creature, and an armed humanoid one.
        go = Prefab(holder, list, "Beast");
        go.AddComponent<Rigidbody>();
        go.AddComponent<ZSyncTransform>();
        Character beast = go.AddComponent<Character>();
        beast.m_name = "Beast";
        beast.m_health = 60f;
        beast.m_visual = Child(go, "Visual", Vector3.zero);
        go.AddComponent<MonsterAI>();
        Box(go, new Vector3(0f, 0.5f, 0f), new Vector3(0.8f, 1f, 1.4f));

        go = Prefab(holder, list, "Brute");
        go.AddComponent<Rigidbody>();
        go.AddComponent<ZSyncTransform>();
        Humanoid brute = go.AddComponent<Humanoid>();
        brute.m_name = "Brute";
        brute.m_health = 120f;
        brute.m_visual = Child(go, "Visual", Vector3.zero);
        brute.m_rightItem = new ItemDrop.ItemData();
        brute.m_rightItem.m_shared.m_name = "Club";
        brute.m_rightItem.m_shared.m_weight = 3f;
        go.AddComponent<VisEquipment>();
        go.AddComponent<MonsterAI>();
        Box(go, new Vector3(0f, 1f, 0f), new Vector3(0.8f, 2f, 0.8f));

        go = Prefab(holder, list, "Boat");
        go.AddComponent<Rigidbody>();
        go.AddComponent<ZSyncTransform>();
        go.AddComponent<Ship>();
        go.AddComponent<Floating>();
        Box(go, new Vector3(0f, 0.5f, 0f), new Vector3(2f, 1f, 5f));

        // The cart's origin is at the bottom of its wheels.
        go = Prefab(holder, list, "Cart");
        go.AddComponent<Rigidbody>();
        go.AddComponent<ZSyncTransform>();
        Vagon cart = go.AddComponent<Vagon>();
        go.AddComponent<Floating>();
        Box(go, new Vector3(0f, 0.9f, 0f), new Vector3(1.4f, 0.6f, 2f));
        cart.m_wheels = new[] { Wheel(go, "WheelLeft", -0.75f), Wheel(go, "WheelRight", 0.75f) };

        Piece(holder, list, "wood_floor", new Vector3(0f, 0f, 0f), new Vector3(2f, 0.2f, 2f));
        Piece(holder, list, "wood_wall", new Vector3(0f, 1f, 0f), new Vector3(2f, 2f, 0.2f));
        Piece(holder, list, "wood_stair", new Vector3(0f, 0.5f, 0f), new Vector3(1f, 1f, 2f));
        // A piece nothing can damage.
        WearNTear marker = Piece(holder, list, "Marker", new Vector3(0f, 0.5f, 0f), new Vector3(0.3f, 1f, 0.3f));
        HitData.DamageModifier ignore = HitData.DamageModifier.Ignore;
        marker.m_damages = new HitData.DamageModifiers
        {
            m_blunt = ignore, m_slash = ignore, m_pierce = ignore, m_chop = ignore, m_pickaxe = ignore,
            m_fire = ignore, m_frost = ignore, m_lightning = ignore, m_poison = ignore, m_spirit = ignore
        };

        // Three portions drawn above 20 %, 60 % and 100 % of the stack; bones below 20 %.
        go = Prefab(holder, list, "Feast");
        Feast feast = go.AddComponent<Feast>();
        feast.m_name = "Stew";
        feast.m_eatStacks = 5;
        feast.m_feastParts.Add(new Feast.FeastLevel { m_onAboveEquals = Child(go, "Portion1", Vector3.zero), m_onBelow = Child(go, "Bones", Vector3.zero), m_threshold = 0.2f });
        feast.m_feastParts.Add(new Feast.FeastLevel { m_onAboveEquals = Child(go, "Portion2", Vector3.zero), m_threshold = 0.6f });
        feast.m_feastParts.Add(new Feast.FeastLevel { m_onAboveEquals = Child(go, "Portion3", Vector3.zero), m_threshold = 1f });
        Box(go, new Vector3(0f, 0.4f, 0f), new Vector3(1f, 0.8f, 1f));

        go = Prefab(holder, list, "Portal");
        go.AddComponent<TeleportWorld>();
        Box(go, new Vector3(0f, 1.5f, 0f), new Vector3(2f, 3f, 0.4f));

        go = Prefab(holder, list, "Stone");
        ItemDrop stone = go.AddComponent<ItemDrop>();
        stone.m_itemData.m_shared.m_name = "Stone";
        stone.m_itemData.m_shared.m_weight = 2f;
        stone.m_itemData.m_shared.m_maxStackSize = 50;
        go.AddComponent<Rigidbody>();
        go.AddComponent<ZSyncTransform>();
        Box(go, new Vector3(0f, 0.15f, 0f), new Vector3(0.3f, 0.3f, 0.3f));

        go = Prefab(holder, list, "Tree");
        go.AddComponent<TreeBase>();
        Box(go, new Vector3(0f, 4f, 0f), new Vector3(0.6f, 8f, 0.6f));

        go = Prefab(holder, list, "Rock");
        go.AddComponent<MineRock>();
        Box(go, new Vector3(0f, 1f, 0f), new Vector3(2f, 2f, 2f));

        // One per generated zone (ZoneSystem places it); its owner runs the zone.
        Prefab(holder, list, "_ZoneCtrl");
        return list;
    }

    private static GameObject Prefab(Transform holder, List<GameObject> list, string name, ZDO.ObjectType type = ZDO.ObjectType.Default, bool persistent = true)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(holder, false);
        ZNetView view = go.AddComponent<ZNetView>();
        view.m_type = type;
        view.m_persistent = persistent;
        list.Add(go);
        return go;
    }

    private static WearNTear Piece(Transform holder, List<GameObject> list, string name, Vector3 center, Vector3 size)
    {
        GameObject go = Prefab(holder, list, name, ZDO.ObjectType.Solid);
        go.AddComponent<Piece>().m_name = name;
        WearNTear wear = go.AddComponent<WearNTear>();
        Box(go, center, size);
        return wear;
    }

    private static GameObject Child(GameObject parent, string name, Vector3 localPosition)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = localPosition;
        return go;
    }

    private static Rigidbody Wheel(GameObject cart, string name, float x)
    {
        GameObject go = Child(cart, name, new Vector3(x, 0.4f, -0.4f));
        Box(go, Vector3.zero, new Vector3(0.15f, 0.8f, 0.8f));
        return go.AddComponent<Rigidbody>();
    }

    private static void Box(GameObject go, Vector3 center, Vector3 size)
    {
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.center = center;
        box.size = size;
    }
}
