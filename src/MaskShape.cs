namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// The shape of the mask that decides which tiles of a <see cref="TileLayer"/> are queued for acquisition.
    /// </summary>
    public enum MaskShape
    {
        /// <summary>
        /// Being the first value, None is what a field of this type holds until it is set.
        /// </summary>
        None,
        Ellipse,
        Polygon,
        Grid
    }

    /// <summary>
    /// The order in which the tiles of a <see cref="TileLayer"/> are acquired. The layer only stores it; the
    /// default is the only order this project knows (a saved layer needs a named value to store).
    /// </summary>
    public enum TileAcquisitionOrder
    {
        /// <summary>
        /// A saved layer stores this value by name, so renaming it would break layers already on
        /// disk.
        /// </summary>
        Default
    }
}
