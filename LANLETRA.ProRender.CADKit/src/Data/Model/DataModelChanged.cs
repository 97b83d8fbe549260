namespace LANLETRA.ProRender.CADKit.Data.Model
{
    /// <summary>
    /// Published by every DataModel after a change; no payload, the data service reads the scene
    /// data it holds.
    /// </summary>
    public class DataModelChanged
    {
    }
}
