// Stand-in for the game's ZDOPool: only what src/ calls. Recycles ZDO instances.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public static class ZDOPool
{
    private static readonly Stack<ZDO> s_free = new Stack<ZDO>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ZDO Get()
    {
        return s_free.Count > 0 ? s_free.Pop() : new ZDO();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Release(ZDO zdo)
    {
        zdo.Reset();
        s_free.Push(zdo);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Release(Dictionary<ZDOID, ZDO> objects)
    {
        foreach (ZDO zdo in objects.Values)
            Release(zdo);
        objects.Clear();
    }
}
