/*
 * Overlays the currently highlighted meshes as a half-transparent, depth-tested fill. The layer
 * subscribes to HighlightMeshes events when constructed and unsubscribes in Dispose. Handle
 * resolves a group or a single shape to mesh data through the renderer's model system, stores it
 * in _meshes and publishes GLLayerInvalid to ask for a redraw. Render then draws each stored mesh
 * with the camera's view and projection, uploading its vertices and indices on every frame.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using LANLETRA.ProRender.Engine.Cameras;
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;
using LANLETRA.ProRender.Framework.Logging;
using LANLETRA.ProRender.Framework.Maths;
using SharpGL;
using SharpGL.Shaders;
using SharpGL.VertexBuffers;

namespace LANLETRA.ProRender.CADKit.UI.RenderWindow.Viewports.Layers
{
    internal class HighlightGLLayer : GLLayer, IEventHandler<HighlightMeshes>
    {
        /// <summary>
        /// Key of the last handled highlight; it starts as null and 0 and is reset to null and -1
        /// when a highlight is cleared.
        /// </summary>
        private string _groupId;
        private int _shapeId;

        private IEventAggregator Events { get; }
        private RprRenderer Renderer { get; }
        private ShaderProgram _shader = new ShaderProgram();
        private VertexBuffer _vertices = new VertexBuffer();
        private IndexBuffer _indices = new IndexBuffer();
        private List<MeshData> _meshes = new List<MeshData>();

        private string _vs = @"
            attribute vec3 v_position;
            uniform mat4 m_mvp;

            void main()
            {
                gl_Position = m_mvp * vec4(v_position, 1.0);
            }";

        private string _fs = @"
            uniform vec4 v_color;

            void main()
            {
                gl_FragColor = v_color;
            }";

        public HighlightGLLayer(RprRenderer renderer, IEventAggregator events)
        {
            Renderer = renderer;
            Events = events;

            Events.Subscribe(this);
        }

        public override void Dispose(OpenGL gl)
        {
            if (_shader != null && gl != null)
            {
                _shader.Delete(gl);
            }

            Events.Unsubscribe(this);
        }

        public override void Render(OpenGL gl, Int32Rect rect, RprCamera camera)
        {
            // Returning before Initialize means the shader and buffers are only created once
            // something is first highlighted.
            if (_meshes.Count <= 0)
            {
                // Nothing to render
                return;
            }

            Initialize(gl);

            gl.Viewport(0, 0, rect.Width, rect.Height);

            gl.Enable(OpenGL.GL_DEPTH_TEST);

            gl.Enable(OpenGL.GL_BLEND);
            gl.BlendFuncSeparate(OpenGL.GL_SRC_ALPHA, OpenGL.GL_ONE_MINUS_SRC_ALPHA, OpenGL.GL_SRC_ALPHA, OpenGL.GL_ONE);

            _shader.Bind(gl);
            _vertices.Bind(gl);
            _indices.Bind(gl);

            // Set once for all meshes: blue at half alpha, blended over what is already drawn.
            gl.Uniform4(_shader.GetUniformLocation(gl, "v_color"), 0.0f, 0.0f, 1.0f, 0.5f);
            foreach (var mesh in _meshes)
            {
                var mvp = mesh.Transform * camera.View.Transposed() * camera.Projection.Transposed();
                gl.UniformMatrix4(_shader.GetUniformLocation(gl, "m_mvp"), 1, false, (float[])mvp);

                _vertices.SetData(gl, 4, mesh.Vertices, true, 3);

                // GL_UNSIGNED_SHORT is the draw type, so each index must fit 0..65535; larger ones
                // do not survive the ushort cast.
                var indices = new ushort[mesh.Indices.Length];
                for (var i = 0; i < indices.Length; i++)
                    indices[i] = (ushort)mesh.Indices[i];

                _indices.SetData(gl, indices);

                gl.DrawElements(OpenGL.GL_TRIANGLES, indices.Length, OpenGL.GL_UNSIGNED_SHORT, IntPtr.Zero);
            }

            _shader.Unbind(gl);
            _vertices.Unbind(gl);
            _indices.Unbind(gl);

            gl.Disable(OpenGL.GL_DEPTH_TEST);
            gl.Disable(OpenGL.GL_BLEND);
        }

        public void Handle(HighlightMeshes message)
        {
            // Example: a first message with a null group and shape 0 matches the initial state and
            // is ignored, but after a clear (null, -1) the same message passes, clears again and
            // republishes.
            if (_groupId == message.GroupId && _shapeId == message.ShapeId)
            {
                return;
            }

            _meshes.Clear();

            if (string.IsNullOrEmpty(message.GroupId))
            {
                _groupId = null;
                _shapeId = -1;
            }
            else
            {
                _groupId = message.GroupId;
                _shapeId = message.ShapeId;

                // A negative shape id selects every mesh of the group; zero or more selects that
                // one shape.
                if (_shapeId < 0)
                {
                    var groupMeshes = Renderer.Systems.Model.GetGroupMeshes(_groupId);
                    if (groupMeshes != null && groupMeshes.Count > 0)
                    {
                        _meshes.AddRange(groupMeshes);
                    }
                }
                else
                {
                    var shapeMesh = Renderer.Systems.Model.GetShapeMesh(message.GroupId, message.ShapeId);

                    if (shapeMesh != null)
                    {
                        _meshes.Add(shapeMesh);
                    }
                }
            }

            // Published even when nothing was found or the highlight was cleared, so the removed
            // overlay disappears on the next draw.
            Events.Publish(new GLLayerInvalid());
        }

        private void Initialize(OpenGL gl)
        {
            if (Initialized)
            {
                return;
            }

            var attribLocations = new Dictionary<uint, string>
            {
                { 4, "v_position" },
                { 5, "v_color" },
            };

            try
            {
                _shader.Create(gl, _vs, _fs, attribLocations);
            }
            catch (Exception e)
            {
                // A failed compile is only logged and Initialized is still set below, so there is
                // no retry.
                Log.Debug($"Shader compilation error - {e.Message}", true);
            }

            _shader.Bind(gl);

            // Buffers are only created here; their contents are supplied per mesh in Render.
            _vertices.Create(gl);
            _indices.Create(gl);

            _shader.Unbind(gl);

            Initialized = true;
        }
    }
}
