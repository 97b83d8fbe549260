/*
 * Event payload that carries a ClippingData instance, fixed at construction, to subscribers.
 */
namespace LANLETRA.ProRender.Framework.Data
{

    public class ClippingDataChanged
    {
        public ClippingData Data { get; }

        public ClippingDataChanged(ClippingData data)
        {
            this.Data = data;
        }
    }
}
