namespace Solrenia.FieldArtillery;

/// <summary>
/// What drives a Surtling furnace model: whether it burns now, whether someone works it, whether
/// fuel is left, and how hard the engine runs from 0 to 1.
/// </summary>
internal interface IFurnacePower
{
    bool IsBurning { get; }
    bool Occupied { get; }
    bool HasFuel { get; }
    bool Marine { get; }
    float EngineLoad { get; }
}
