// Stand-in for the game's ItemDrop, ItemDrop.ItemData and Inventory: only what src/ calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    [System.Serializable]
    public class ItemData
    {
        [System.Serializable]
        public class SharedData
        {
            public string m_name = "";
            public float m_weight = 1f;
            public int m_maxStackSize = 1;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_lastAttackTime;

        public float GetWeight() => m_shared.m_weight * m_stack;
    }

    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid())
            m_nview.Register("RPC_RequestOwn", RPC_RequestOwn);
    }

    // Asks the owner to hand the item over.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestOwn()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
            m_nview.InvokeRPC("RPC_RequestOwn");
    }

    private void RPC_RequestOwn(long uid)
    {
        if (m_nview.IsOwner())
            m_nview.GetZDO().SetOwner(uid);
    }
}

public class Inventory
{
    public int m_width = 8;
    public int m_height = 4;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public float GetTotalWeight()
    {
        float w = 0f;
        foreach (ItemDrop.ItemData item in m_inventory)
            w += item.GetWeight();
        return w;
    }

    // Room on a stack of the same item, or an empty slot.
    public bool CanAddItem(ItemDrop.ItemData item)
    {
        int room = 0;
        foreach (ItemDrop.ItemData have in m_inventory)
            if (have.m_shared.m_name == item.m_shared.m_name)
                room += have.m_shared.m_maxStackSize - have.m_stack;
        // Slots are only counted here: items carry no grid position, and AddItem appends a new
        // stack to the list. The game's Inventory, by contrast, gives each new stack a free cell
        // of its width-by-height grid.
        return room >= item.m_stack || m_inventory.Count < m_width * m_height;
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item))
            return false;
        foreach (ItemDrop.ItemData have in m_inventory)
        {
            if (have.m_shared.m_name != item.m_shared.m_name || have.m_stack >= have.m_shared.m_maxStackSize)
                continue;
            int moved = Mathf.Min(item.m_stack, have.m_shared.m_maxStackSize - have.m_stack);
            have.m_stack += moved;
            item.m_stack -= moved;
            if (item.m_stack == 0)
                return true;
        }
        m_inventory.Add(item);
        return true;
    }
}
