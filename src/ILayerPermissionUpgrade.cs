namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// For layers that may have diverged from default permissions over time,
    /// this upgrades them to default permissions after serialization time.
    /// </summary>
    public interface ILayerPermissionUpgrade
    {
        /// <summary>
        /// Could be invoked from OnDeserialized() method but must be invoked before serializer is done with PerseusProject.
        /// </summary>
        void UpgradePermissions();
    }
}
