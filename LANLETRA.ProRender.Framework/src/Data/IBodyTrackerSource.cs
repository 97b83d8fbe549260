/*
 * Contract with one method that receives a BodyTrackerData to update.
 */
namespace LANLETRA.ProRender.Framework.Data
{
    public interface IBodyTrackerSource
    {
        void UpdateBodyTracker(BodyTrackerData tracker);
    }
}
