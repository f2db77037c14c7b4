/*
 * Answers returned by the fiducial prompt delegates; None is zero.
 */
namespace Rendario.Applications.Perseus.Project
{
    public enum AdjustResponse
    {
        None,
        Repeat,
        Skip,
        Continue,
        Abort
    }
}
