/// <summary>
/// Read by a configuration manager from a setting's description tags, by this type's name.
/// </summary>
internal sealed class ConfigurationManagerAttributes
{
    /// <summary>Only an admin may change the setting on a server.</summary>
    public bool? IsAdminOnly;
    /// <summary>A section lists its settings by this, highest first, then by name.</summary>
    public int? Order;
}
