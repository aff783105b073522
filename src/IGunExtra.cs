namespace Solrenia.FieldArtillery;

/// <summary>
/// An extra behaviour on a gun prefab (bolt draw, reload, animations). Gun gathers them with
/// GetComponents: any busy one holds fire, each is ticked with the loaded state and told when a
/// load is shown.
/// </summary>
internal interface IGunExtra
{
    bool Busy { get; }
    void Tick(bool loaded);
    void OnLoadShow();
}
