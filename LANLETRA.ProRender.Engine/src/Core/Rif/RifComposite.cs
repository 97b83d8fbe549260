using System.Collections.Generic;

namespace LANLETRA.ProRender.Engine.Core.Rif
{
    /// <summary>
    /// One image-filter stage of a composite graph, as the Rpr*Composite filter wrappers describe
    /// it: its filter kind and name, whether it is enabled, the stages that feed its inputs and
    /// its parameter values (the last value set for a name wins). The live output chain runs its
    /// filters through RprFilterComposite instead.
    /// </summary>
    public class RifComposite
    {
        public enum CompositeType
        {
            FILTER_BLOOM,
            FILTER_CONTOUR,
            FILTER_AI_DENOISE,
            FILTER_PHOTO_TONEMAP,
            FILTER_VIZCOMPOSEFILTER,
            FILTER_YFLIP
        }

        private readonly Dictionary<string, RifComposite> _inputs = new Dictionary<string, RifComposite>();
        private readonly Dictionary<string, object> _parameters = new Dictionary<string, object>();

        public RifComposite(CompositeType type, string name)
        {
            Type = type;
            Name = name;
        }

        public CompositeType Type { get; }

        public string Name { get; }

        public bool Enabled { get; set; } = true;

        public void InputC(string name, RifComposite input)
        {
            _inputs[name] = input;
        }

        public void SetInput1f(string name, float x)
        {
            _parameters[name] = x;
        }

        public void SetInput1u(string name, uint x)
        {
            _parameters[name] = x;
        }

        public void SetInput4f(string name, float x, float y, float z, float w)
        {
            _parameters[name] = new[] { x, y, z, w };
        }

        public void SetInputString(string name, string value)
        {
            _parameters[name] = value;
        }
    }
}
