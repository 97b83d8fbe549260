// Stand-in for the outside library Bunkspeed.Common.Base (not served): written from its callers,
// only the members they use.

namespace Bunkspeed.Common.Base.Diagnostics
{
    /// <summary>
    /// A named logger. A message is a text or an exception.
    /// </summary>
    public interface ILog
    {
        void Debug(object message);
        void Info(object message);
        void Warn(object message);
        void Error(object message);
    }
}
