/*
 * Callback signatures taking a fiducial and info text, returning an AdjustResponse.
 */
namespace Rendario.Applications.Perseus.Project
{
    public delegate AdjustResponse PromptForAdjustDelegate(FiducialInfo fiducial, string infoText);

    public delegate AdjustResponse PromptForUserDelegate(FiducialInfo fiducial, string infoText);
}
