// Stand-in for the game's ZDOID: only what src/ calls.
using System;

public struct ZDOID : IEquatable<ZDOID>
{
    public static ZDOID None = new ZDOID(0L, 0u);

    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool IsNone() => UserID == 0L && ID == 0u;

    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public bool Equals(ZDOID other) => this == other;
    public override bool Equals(object obj) => obj is ZDOID z && this == z;
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID * 16777619;
    public override string ToString() => UserID + ":" + ID;
}
