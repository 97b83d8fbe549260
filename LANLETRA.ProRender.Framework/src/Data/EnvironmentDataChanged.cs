/*
 * A message carrying environment data that has changed.
 */
namespace LANLETRA.ProRender.Framework.Data
{
    public class EnvironmentDataChanged
    {
        public EnvironmentData Data { get; }

        public EnvironmentDataChanged(EnvironmentData data)
        {
            Data = data;
        }
    }
}
