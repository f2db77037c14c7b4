namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// Describes how working distances are to be acquired in a scan
    /// </summary>
    public enum WorkingDistanceOption : int
    {
        /// <summary>
        /// Do not attempt to set and record working distances
        /// </summary>
        None = 0,
        
        /// <summary>
        /// Use the constant (fixed) working distance specified in the scan job for all images in the scan
        /// </summary>
        Fixed = 1,
        
        /// <summary>
        /// Determine the working distance for each view by interpolating measured working distances located around
        /// the perimeter of the specimen
        /// </summary>
        Interpolated = 2,
        
        /// <summary>
        /// Perform an auto-focus before acquisition of the first view location, then re-use the value measured for all
        /// other locations
        /// </summary>
        AutoFocus = 3,

        /// <summary>
        /// Perform an initial auto-focus to establish the working distance for all views
        /// </summary>
        InitialAutoFocus = 4
    }
}
