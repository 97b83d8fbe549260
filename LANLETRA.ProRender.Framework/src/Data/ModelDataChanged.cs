/*
 * Message object carrying a ModelData, fixed at construction through a get-only property.
 */
namespace LANLETRA.ProRender.Framework.Data
{
    public class ModelDataChanged
    {
        public ModelData Data { get; }
        public ModelDataChanged(ModelData data)
        {
            this.Data = data;
        }
    }
}
