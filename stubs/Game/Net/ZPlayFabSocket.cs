// Stand-in for the game's ZPlayFabSocket: only what src/ calls. The stand-in makes no PlayFab
// connections, so there is never anything to flush.
using System.Runtime.CompilerServices;

public class ZPlayFabSocket
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void UpdateAllSockets()
    {
    }
}
