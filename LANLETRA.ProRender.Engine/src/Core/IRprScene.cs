/*
 * A native scene to which lights and shapes are attached or detached, with a camera setter and
 * SetActive.
 */
using LANLETRA.ProRender.Engine.Cameras;
using LANLETRA.ProRender.Engine.Lights;
using LANLETRA.ProRender.Engine.Shapes;

namespace LANLETRA.ProRender.Engine.Core
{
    public interface IRprScene : IRprObject
    {
        void SetActive();

        void AttachLight(RprLight light);

        void AttachShape(RprShape shape);

        void DetachLight(RprLight light);

        void DetachShape(RprShape shape);

        void SetCamera(RprCamera camera);
    }
}
