/*
 * A message carrying filter data that has changed.
 */
namespace LANLETRA.ProRender.Framework.Data
{
    public class FiltersDataChanged
    {
        public FiltersData Data { get; }

        public FiltersDataChanged(FiltersData data)
        {
            Data = data;
        }
    }
}
