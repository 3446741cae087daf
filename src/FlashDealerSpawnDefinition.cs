using GTA.Math;

/// <summary>One configured dealer spawn.</summary>
internal sealed class FlashDealerSpawnDefinition
{
    public int Index;
    public bool Enabled;
    public string PedModel;
    /// <summary>
    /// Kept next to PedModel; neither one is set from the other.
    /// </summary>
    public int PedModelHash;
    public Vector3 Position;
    public float Heading;
    public float SpawnRadius;
    /// <summary>
    /// Null until this dealer has been spawned.
    /// </summary>
    public GTA.Ped SpawnedPed;
    /// <summary>True after dealer death until the player leaves the area.</summary>
    public bool WaitingForPlayerToLeaveAfterDeath;
}
