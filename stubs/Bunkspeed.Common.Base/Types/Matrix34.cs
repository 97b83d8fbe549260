// Stand-in for the outside library Bunkspeed.Common.Base (not served): written from its callers,
// only the members they use.

namespace Bunkspeed.Common.Base.Types
{
    /// <summary>
    /// 3x4 affine transform of the host: three rows of [R|t], the rotation/scale in columns 1-3
    /// and the translation in column 4 (M14, M24, M34). A point p maps to (row1·[p,1], row2·[p,1],
    /// row3·[p,1]).
    /// </summary>
    public struct Matrix34
    {
        public float M11, M12, M13, M14;
        public float M21, M22, M23, M24;
        public float M31, M32, M33, M34;
    }
}
