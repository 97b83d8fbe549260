/*
 * A message carrying floor data that has changed.
 */
namespace LANLETRA.ProRender.Framework.Data
{
    public class FloorDataChanged
    {
        public FloorData Data { get; }

        public FloorDataChanged(FloorData data)
        {
            Data = data;
        }
    }
}
