// Stand-in for the project-facing part of Maps.Plugins.Interfaces (the plugin interface): the open project,
// and the channel and histogram contracts that the project's channels fulfil.
namespace Maps.Plugins.Interfaces
{
    /// <summary>An open project, as plugins see it.</summary>
    public interface IProject
    {
        string FileSystemLocation { get; }
    }

    public interface IChannelDefinition
    {
    }

    public interface IChannelGroup
    {
    }

    public interface IHistogram
    {
    }
}
