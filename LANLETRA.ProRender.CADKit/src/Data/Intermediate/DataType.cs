/*
 * Lists the kinds of intermediate data, from model geometry through materials and units to scene
 * settings.
 */
namespace LANLETRA.ProRender.CADKit.Data.Intermediate
{
    public enum DataType
    {
        Model,
        Component,
        Body,
        BodyTracker,
        Face,
        Material,
        Units,
        Scene,
        Background,
        Camera,
        Floor,
        Lights,
        Light
    }
}
