using LANLETRA.ProRender.Framework.Data;

namespace LANLETRA.ProRender.CADKit.Data.Intermediate
{
    /// <summary>
    /// What the host has handed over about the open document: its model, its own background and
    /// its units. The data service fills it from ModelDataChanged, BackgroundDataChanged and
    /// UnitsChanged.
    /// </summary>
    public class IntermediateData
    {
        /// <summary>
        /// Null while no model is loaded.
        /// </summary>
        public ModelData ActiveModelData { get; internal set; }

        /// <summary>
        /// The document's background, before any override of the environment settings. Null until
        /// the host sends one.
        /// </summary>
        public BackgroundData ActiveBackgroundData { get; internal set; }

        /// <summary>
        /// Meters until the host sends the document's units.
        /// </summary>
        public UnitsData Units { get; internal set; } = new UnitsData();
    }
}
