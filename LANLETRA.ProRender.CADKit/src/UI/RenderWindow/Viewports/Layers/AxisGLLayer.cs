/*
 * Draws an orientation gizmo: three coloured axis lines from the origin plus X, Y and Z labels
 * that turn with the camera but ignore its position. Shader and buffers are created on the first
 * Render call and reused after that. Each frame the camera view loses its translation and is
 * combined with a fixed orthographic projection for the lines, while its inverse places the text
 * labels in window pixels.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using LANLETRA.ProRender.Engine.Cameras;
using LANLETRA.ProRender.Framework.Logging;
using LANLETRA.ProRender.Framework.Maths;
using SharpGL;
using SharpGL.Shaders;
using SharpGL.VertexBuffers;

namespace LANLETRA.ProRender.CADKit.UI.RenderWindow.Viewports.Layers
{
    internal class AxisGLLayer : GLLayer
    {
        private const float LineWidth = 2.0f;
        private const int TextSize = 10;

        private int Size { get; }

        private ShaderProgram _shader = new ShaderProgram();
        private VertexBuffer _vertices = new VertexBuffer();
        private VertexBuffer _colors = new VertexBuffer();

        /// <summary>
        /// Shared by all instances; Render multiplies it with a transposed view, so both matrices
        /// must keep the same convention if either changes.
        /// </summary>
        private static Matrix Projection = Matrix.Orthographic(1.0f, -1.0f, -1.0f, 1.0f, -100.0f, 100.0f).Transposed();
        private string _vs = @"
            attribute vec3 v_position;
            attribute vec4 v_color;
            uniform mat4 m_mvp;
            varying vec4 vColor;

            void main()
            {
                gl_Position = m_mvp * vec4(v_position, 1.0);
                vColor = v_color;
            }";

        private string _fs = @"
            varying vec4 vColor;

            void main()
            {
                gl_FragColor = vColor;
            }";

        public AxisGLLayer(int size)
        {
            Size = size;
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
            Initialize(gl);

            // Translation is cleared on the result of Copy, not on camera.View; with no
            // translation only rotation remains, so the axes stay centred however the camera
            // moves.
            var viewWithFixedTranslation = camera.View.Copy();
            viewWithFixedTranslation.SetTranslation(0.0f, 0.0f, 0.0f);
            viewWithFixedTranslation = viewWithFixedTranslation.Transposed();

            var mvp = viewWithFixedTranslation * Projection;

            _shader.Bind(gl);
            gl.UniformMatrix4(_shader.GetUniformLocation(gl, "m_mvp"), 1, false, (float[])mvp);

            _vertices.Bind(gl);
            _colors.Bind(gl);

            gl.Enable(OpenGL.GL_LINE_SMOOTH);
            gl.LineWidth(LineWidth);
            gl.Hint(OpenGL.GL_LINE_SMOOTH_HINT, OpenGL.GL_NICEST);
            gl.Enable(OpenGL.GL_BLEND);
            gl.BlendFuncSeparate(OpenGL.GL_SRC_ALPHA, OpenGL.GL_ONE_MINUS_SRC_ALPHA, OpenGL.GL_SRC_ALPHA, OpenGL.GL_ONE);

            gl.Viewport(0, 0, Size, Size);
            // Six vertices make three separate segments, one per pair: origin to 0.75 on X, Y and
            // Z.
            gl.DrawArrays(OpenGL.GL_LINES, 0, 6);

            _shader.Unbind(gl);
            _colors.Unbind(gl);
            _vertices.Unbind(gl);

            // Runs after the shader is unbound but while blending is still on, and receives the
            // transposed, rotation-only view.
            DrawLabels(gl, rect, viewWithFixedTranslation);

            gl.Disable(OpenGL.GL_BLEND);
            gl.Disable(OpenGL.GL_LINE_SMOOTH);
        }

        private void Initialize(OpenGL gl)
        {
            if (Initialized)
            {
                return;
            }

            var attribLocations = new Dictionary<uint, string>
            {
                { 2, "v_position" },
                { 3, "v_color" },
            };

            try
            {
                _shader.Create(gl, _vs, _fs, attribLocations);
            }
            catch (Exception e)
            {
                // A compile failure is only logged; Initialized is still set at the end, so
                // creation is not retried on later frames.
                Log.Debug($"Shader compilation error - {e.Message}", true);
            }

            _shader.Bind(gl);

            var vertices = new float[]
            {
                0, 0, 0,
                0.75f, 0, 0,
                0, 0, 0,
                0, 0.75f, 0,
                0, 0, 0,
                0, 0, 0.75f
            };
            _vertices.Create(gl);
            _vertices.Bind(gl);
            // Location 2 with 3 floats per vertex matches the v_position entry in attribLocations;
            // location 3 with 4 floats does the same for v_color below.
            _vertices.SetData(gl, (uint)2, vertices, true, 3);
            _vertices.Unbind(gl);

            // RGBA per vertex, each pair sharing a colour, so the X, Y and Z lines come out red,
            // green and blue.
            var colors = new float[]
            {
                1, 0, 0, 1,
                1, 0, 0, 1,
                0, 1, 0, 1,
                0, 1, 0, 1,
                0, 0, 1, 1,
                0, 0, 1, 1
            };
            _colors.Create(gl);
            _colors.Bind(gl);
            _colors.SetData(gl, (uint)3, colors, true, 4);
            _colors.Unbind(gl);

            _shader.Unbind(gl);

            Initialized = true;
        }

        private void DrawLabels(OpenGL gl, Int32Rect rect, Matrix view)
        {
            var viewI = view.Inverse();
            // Labels are pulled back by a fortieth of the target size; for a 400 by 300 rect the
            // offsets are -10 and -7 (300 / 40 = 7.5, truncated to 7).
            var offsetX = -(int)(rect.Width / 40.0f);
            var offsetY = -(int)(rect.Height / 40.0f);

            // 0.9 puts each label just beyond the 0.75 end of its line.
            var posX = GetRasterPoint(Vector3.XAxis * 0.9f, viewI, rect, offsetX, offsetY);
            var posY = GetRasterPoint(Vector3.YAxis * 0.9f, viewI, rect, offsetX, offsetY);
            var posZ = GetRasterPoint(Vector3.ZAxis * 0.9f, viewI, rect, offsetX, offsetY);

            DrawText(gl, posX, 1.0f, 0, 0, "X");
            DrawText(gl, posY, 0, 1.0f, 0, "Y");
            DrawText(gl, posZ, 0, 0, 1.0f, "Z");
        }

        private void DrawText(OpenGL gl, Vector2 position, float r, float g, float b, string text)
        {
            gl.DrawText((int)position.X, (int)position.Y, r, g, b, "ArialMT", TextSize, text);
        }

        private Vector2 GetRasterPoint(Vector3 worldPoint, Matrix viewI, Int32Rect rect, float offsetX, float offsetY)
        {
            var point = viewI.TransformPoint(worldPoint);
            // Maps -1..1 to pixels with integer halving: for X = 0.5 in a width of 400 with offset
            // -10, (int)200 / 2 + 200 - 10 gives 290.
            return new Vector2((int)(point.X * rect.Width) / 2 + (rect.Width / 2) + offsetX, (int)(point.Y * rect.Height) / 2 + (rect.Height / 2) + offsetY);
        }
    }
}
