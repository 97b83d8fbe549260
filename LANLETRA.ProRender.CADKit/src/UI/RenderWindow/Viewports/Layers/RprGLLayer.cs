/*
 * Composites the renderer's output into the GL view as a full-screen quad textured with a colour
 * image, while writing per-pixel depth taken from a second depth image. The fragment shader turns
 * each stored view-space depth into window depth using near and far values that Render picks from
 * whichever camera is active, so later depth-tested drawing can be compared against the rendered
 * scene. Geometry and shader are built on the first Render and reused.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using LANLETRA.ProRender.Engine.Cameras;
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Framework.Logging;
using SharpGL;
using SharpGL.Shaders;
using SharpGL.VertexBuffers;

namespace LANLETRA.ProRender.CADKit.UI.RenderWindow.Viewports.Layers
{
    internal class RprGLLayer : GLLayer
    {
        /// <summary>
        /// GL texture names supplied by the caller; a colour id of 0 makes Render draw nothing.
        /// </summary>
        private uint _colorGLTextureId;
        private uint _depthGLTextureId;

        /// <summary>
        /// Far plane used while the data camera is active; the orbit camera supplies its
        /// MaxDistance instead.
        /// </summary>
        private const float DefaultZFar = 150.0f;

        private RprRenderer Renderer { get; }
        /// <summary>
        /// Read through Renderer on every access, so the currently configured cameras are always
        /// used.
        /// </summary>
        private RprOrbitCamera OrbitCamera { get { return Renderer.Systems.Cameras.OrbitCamera; } }
        private RprDataCamera DataCamera { get { return Renderer.Systems.Cameras.DataCamera; } }

        private ShaderProgram _shader = new ShaderProgram();
        private VertexBuffer _vertices = new VertexBuffer();
        private VertexBuffer _uvs = new VertexBuffer();
        private IndexBuffer _indices = new IndexBuffer();

        private string _vs = @"
            attribute vec3 v_position;
            attribute vec2 v_uvmap;
            varying vec3 vTexCoord;
            void main()
            {
                gl_Position = vec4(v_position, 1.0);
                vTexCoord = vec3(v_uvmap, 1.0);
            }";

        /// <summary>
        /// The shader rebuilds the z row of a projection matrix: with perspective, near 0.05 and
        /// far 150, k33 ≈ -1.0007 and k43 ≈ -0.1, so a stored depth of 10 gives zClip ≈ 9.907, NDC
        /// z ≈ 0.9907 and window depth ≈ 0.995; a stored 0 is treated as 1E6, far away.
        /// </summary>
        private string _fs = @"
            uniform sampler2D texture;
            uniform sampler2D depthTexture;
            uniform float zNear;
            uniform float zFar;
            uniform bool isPerspective;
            varying vec3 vTexCoord;

            void main()
            {
                // Read color and depth values.
                vec4 color = texture2D(texture, vTexCoord.xy);
                vec4 depth = texture2D(depthTexture, vTexCoord.xy);

                // Convert depth from view space to clip space.
                depth.r = depth.r == 0.0 ? 1E6 : depth.r;
                float zEye = -depth.r;
                float k33 = isPerspective ? (zNear + zFar) / (zNear - zFar) : (2.0) / (zNear - zFar);
                float k43 = isPerspective ? (2.0 * zFar * zNear) / (zNear - zFar) : (zNear + zFar) / (zNear - zFar);

                float zClip = k33 * zEye + k43;
                float z = isPerspective? zClip / -zEye : zClip;
    
                // Output fragment color and depth.
                gl_FragColor = vec4(color.rgb, 1.0); // vec4(depth.r, depth.r, depth.r, 1);
                gl_FragDepth = z * 0.5 + 0.5;
            }";

        public RprGLLayer(RprRenderer renderer, uint colorGLTextureId, uint depthGLTextureId)
        {
            Renderer = renderer;
            _colorGLTextureId = colorGLTextureId;
            _depthGLTextureId = depthGLTextureId;
        }

        public override void Dispose(OpenGL gl)
        {
            if (_shader != null && gl != null)
            {
                _shader.Delete(gl);
            }
        }

        public override void Render(OpenGL gl, Int32Rect rect, RprCamera camera)
        {
            if (_colorGLTextureId == 0)
            {
                // Nothing to render
                return;
            }

            Initialize(gl);

            gl.Enable(OpenGL.GL_TEXTURE_2D);

            // Unit 0 holds colour and unit 1 depth, matching the sampler values 0 and 1 set just
            // below.
            gl.ActiveTexture(OpenGL.GL_TEXTURE0);
            gl.BindTexture(OpenGL.GL_TEXTURE_2D, _colorGLTextureId);

            gl.ActiveTexture(OpenGL.GL_TEXTURE1);
            gl.BindTexture(OpenGL.GL_TEXTURE_2D, _depthGLTextureId);

            _shader.Bind(gl);
            gl.Uniform1(_shader.GetUniformLocation(gl, "texture"), 0);
            gl.Uniform1(_shader.GetUniformLocation(gl, "depthTexture"), 1);

            // zNear is the focal length divided by 1000, so a focal length of 50 gives 0.05;
            // isPerspective is always 1 for the orbit camera.
            if (OrbitCamera.Active)
            {
                gl.Uniform1(_shader.GetUniformLocation(gl, "zNear"), OrbitCamera.FocalLength / 1000.0f);
                gl.Uniform1(_shader.GetUniformLocation(gl, "zFar"), OrbitCamera.MaxDistance);
                gl.Uniform1(_shader.GetUniformLocation(gl, "isPerspective"), 1);
            }
            else
            {
                gl.Uniform1(_shader.GetUniformLocation(gl, "zNear"), DataCamera.FocalLength / 1000.0f);
                gl.Uniform1(_shader.GetUniformLocation(gl, "zFar"), DefaultZFar);
                gl.Uniform1(_shader.GetUniformLocation(gl, "isPerspective"), DataCamera.IsPerspective ? 1 : 0);
            }

            _vertices.Bind(gl);
            _uvs.Bind(gl);
            _indices.Bind(gl);

            // Depth is only stored while the depth test is on; ALWAYS keeps every pixel drawn.
            bool depthTestEnabled = gl.IsEnabled(OpenGL.GL_DEPTH_TEST);
            // Only filled when the test was off, and used to restore the previous comparison after
            // the draw.
            var depthFunc = new int[1];
            if (!depthTestEnabled)
            {
                gl.GetInteger(OpenGL.GL_DEPTH_FUNC, depthFunc);
                gl.Enable(OpenGL.GL_DEPTH_TEST);
                gl.DepthFunc(OpenGL.GL_ALWAYS);
            }

            // Four strip indices form two triangles covering the quad.
            gl.DrawElements(OpenGL.GL_TRIANGLE_STRIP, 4, OpenGL.GL_UNSIGNED_SHORT, IntPtr.Zero);

            if (!depthTestEnabled)
            {
                gl.DepthFunc((uint)depthFunc[0]);
                gl.Disable(OpenGL.GL_DEPTH_TEST);
            }

            // Unit 1 is still active here, so this unbinds the depth texture; switching back to
            // unit 0 leaves that unit active for later drawing.
            gl.BindTexture(OpenGL.GL_TEXTURE_2D, 0);
            gl.ActiveTexture(OpenGL.GL_TEXTURE0);
            gl.BindTexture(OpenGL.GL_TEXTURE_2D, 0);

            _shader.Unbind(gl);
            _vertices.Unbind(gl);
            _uvs.Unbind(gl);
            _indices.Unbind(gl);

            gl.Disable(OpenGL.GL_TEXTURE_2D);
        }

        private void Initialize(OpenGL gl)
        {
            if (Initialized)
            {
                return;
            }

            var attribLocations = new Dictionary<uint, string>
            {
                { 0, "v_position" },
                { 1, "v_uvmap" },
            };

            try
            {
                _shader.Create(gl, _vs, _fs, attribLocations);
            }
            catch (Exception e)
            {
                // Failure is only logged; Initialized is still set below, so there is no retry.
                Log.Debug($"Shader compilation error - {e.Message}", true);
            }

            _shader.Bind(gl);

            // Positions are already in clip space, since the vertex shader does not transform
            // them, so the quad covers the whole viewport.
            var vertices = new float[]
            {
                -1.0f, -1.0f, 0.0f,
                -1.0f,  1.0f, 0.0f,
                 1.0f, -1.0f, 0.0f,
                 1.0f,  1.0f, 0.0f
            };
            _vertices.Create(gl);
            _vertices.Bind(gl);
            _vertices.SetData(gl, (uint)0, vertices, true, 3);
            _vertices.Unbind(gl);

            // V runs opposite to y: corner (-1,-1) samples (0,1), so the texture's first row
            // appears at the top.
            var uvs = new float[]
            {
                0.0f, 1.0f,
                0.0f, 0.0f,
                1.0f, 1.0f,
                1.0f, 0.0f
            };
            _uvs.Create(gl);
            _uvs.Bind(gl);
            _uvs.SetData(gl, (uint)1, uvs, true, 2);
            _uvs.Unbind(gl);

            // Strip order makes triangles 0-1-2 and 1-2-3.
            var indices = new ushort[] { 0, 1, 2, 3 };
            _indices.Create(gl);
            _indices.Bind(gl);
            _indices.SetData(gl, indices);
            _indices.Unbind(gl);

            _shader.Unbind(gl);

            Initialized = true;
        }
    }
}
