// Stand-in for Rendario.Stitching.Types: the stitching profile a registration job is given (a value that the project only keeps and hands on).
namespace Rendario.Stitching.Types
{
    public enum StitchingProfile
    {
    }
}
