// The render window hands the engine's frame buffers (RprRenderer.Systems.FrameBuffers) to the
// panels that read pixels from them under the name FrameBuffers: RightPanelView.Initialize,
// DecalsView.SetFrameBuffers, DecalsViewModel and DecalViewModel. This alias joins that name to
// the engine's class for the whole CAD kit.
global using FrameBuffers = LANLETRA.ProRender.Engine.FrameBuffers.RprFrameBuffers;
