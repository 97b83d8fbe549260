namespace LANLETRA.ProRender.CADKit.Events
{
    /// <summary>
    /// Identifiers for events sent through the event aggregator. None is first, so it is the enum's
    /// default value and a zero-initialized field never equals a real event.
    /// </summary>
    public enum Message
    {
        /// <summary>
        /// Do not use
        /// </summary>
        None,

        /// <summary>
        /// Sent from the main CADKit plugin when it has been initialized, and after all other static service components (logging, resources,
        /// etc.) have been initialized.
        /// </summary>
        Initialized,

        /// <summary>
        /// Sent by the render window when it is closed.
        /// </summary>
        RenderWindowClosed,

        /// <summary>
        /// Sent by the render manager when a render iteration completes.
        /// </summary>
        RenderIterationComplete,

        /// <summary>
        /// Sent by the render manager when there is a render error.
        /// </summary>
        RenderError,

        /// <summary>
        /// Sent by the data change service to store the current scene data (undo/redo).
        /// </summary>
        StoreSceneData,

        /// <summary>
        /// Sent by the data change service to delete a stored scene data (e.g. when a load fails needing rewind to a previous state).
        /// </summary>
        DeleteSceneData,

        /// <summary>
        /// Sent by the data change service when scene data needs reloading. 
        /// </summary>
        SceneReloadRequired
    }
}
