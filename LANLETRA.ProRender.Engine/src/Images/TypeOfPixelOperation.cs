/*
 * Numbered pixel operations: swap by X, swap by Y, set brightness. Numbering starts at 1, so the
 * default value 0 names no operation.
 */
namespace LANLETRA.ProRender.Engine.Images
{
    public enum TypeOfPixelOperation
    {
        PO_SWAP_BY_X = 1,
        PO_SWAP_BY_Y = 2, 
        PO_SET_BRIGHTNESS = 3
    }
}
