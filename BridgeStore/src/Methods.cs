namespace Bridge.Store;

/// <summary>
/// The methods this app offers over the message channel.
/// </summary>
public sealed class Methods : Bridge.Kit.Ipc.Methods
{
    /// <summary>The whole shelf and every package's state.</summary>
    public const string StoreGet = "store.get";
    /// <summary>The one event: something on the shelf (or the catalog, or the state) changed.</summary>
    public const string StoreChanged = "store.changed";
    /// <summary>Reload the shelf now, from its own address.</summary>
    public const string StoreRefresh = "store.refresh";
    /// <summary>Install a package through its own feed.</summary>
    public const string StoreInstall = "store.install";
    /// <summary>Install one package's newer version.</summary>
    public const string StoreUpdate = "store.update";
    /// <summary>Install every newer version there is.</summary>
    public const string StoreUpdateAll = "store.updateAll";
    /// <summary>Open a package.</summary>
    public const string StoreOpen = "store.open";

    /// <summary>
    /// Private, so the class only holds method names and is never constructed.
    /// </summary>
    private Methods()
    {
    }
}
