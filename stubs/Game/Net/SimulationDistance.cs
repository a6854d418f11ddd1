// Stand-in for the game's SimulationDistance: only what src/ calls. How many zones around a
// reference point are simulated (near) and streamed as distant objects (total).
public class SimulationDistance
{
    public const int MaxLevel = 10;
    // The level a world starts with: near 2 zones, total 4, square.
    public const int DefaultLevel = 2;

    public int NearSimulationDistance;
    public int TotalSimulationDistance;
    public bool IsClassic;

    // A plain square area with no distant ring.
    public SimulationDistance(int near) : this(near, near, true) { }

    public SimulationDistance(int near, int total, bool isClassic)
    {
        NearSimulationDistance = near;
        TotalSimulationDistance = total;
        IsClassic = isClassic;
    }

    // Level 0 (smallest) to MaxLevel: the near area grows one zone every two levels and the
    // distant ring is two zones wide; the default level keeps the square shape, the others are round.
    public static SimulationDistance GetSimulationDistance(int index)
    {
        if (index < 0 || index > MaxLevel)
            throw new System.ArgumentOutOfRangeException(nameof(index), index, "simulation distance level 0.." + MaxLevel);
        int near = 1 + (index + 1) / 2;
        return new SimulationDistance(near, near + 2, index == DefaultLevel);
    }

    public override string ToString() => "near " + NearSimulationDistance + ", total " + TotalSimulationDistance + (IsClassic ? ", square" : ", round");
}
