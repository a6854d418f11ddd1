using Unity.Profiling;

namespace BelriRio
{
    // Creates a profiler marker on first use and opens a scope on it.
    internal static class ObberioPm
    {
        /// <summary>
        /// ProfilerMarker is a struct: the caller's field and flag come by ref so the marker is
        /// built once, and the name is read only then. Disposing the scope closes it.
        /// </summary>
        internal static ProfilerMarker.AutoScope Auto(ref ProfilerMarker marker, ref bool ready, string name)
        {
            if (!ready)
            {
                marker = new ProfilerMarker(name);
                ready = true;
            }
            return marker.Auto();
        }
    }
}
