/*
 * Wraps a blend shader and remembers its color0, color1 and weight. Once the shader is connected
 * to another node's input, it can route one of its colors straight to that input instead of itself
 * when the weight makes blending unnecessary.
 */
using static LANLETRA.ProRender.Engine.Core.Rpr;
using LANLETRA.ProRender.Engine.Materials.Nodes.Values;

namespace LANLETRA.ProRender.Engine.Materials.Nodes.Shaders {
	public class RprBlendShader : RprShader {
		private RprMaterialNode _targetNode;
		private string _targetInput;
		private RprValue _color0;
		private RprValue _color1;
		private RprValue _weight;

		public RprBlendShader(RprMaterialSystem system) : base(system, MaterialNodeType.BLEND) {
		}

		public RprBlendShader(RprMaterialSystem system, RprShader color0, RprShader color1, RprValue weight) : this(system) {
			SetColor0(color0);
			SetColor1(color1);
			SetWeight(weight);
		}

		public override void SetInput(string input, RprValue value) {
			base.SetInput(input, value);
			if(input == Color0) {
				_color0 = value;
			} else if(input == Color1) {
				_color1 = value;
			} else if(input == Weight) {
				_weight = value;
			}
			// The target is rewired after every input change, so the target input always reflects
			// the current weight.
			UpdateTarget();
		}

		/// <summary>
		/// Only records the target. RprNodeValue.Apply connects this node right after calling it.
		/// </summary>
		public override void SetTarget(RprMaterialNode targetNode, string targetInput) {
			_targetNode = targetNode;
			_targetInput = targetInput;
		}

		private void UpdateTarget() {
			if(_targetNode == null) {
				return;
			}
			// Only a float weight can take a shortcut, and Equals needs all four components to
			// match. RprFloatValue.Zero sends color0 and RprFloatValue.One sends color1. new
			// RprFloatValue(1f), whose w is 0, matches neither, so the blend stays.
			if(_weight is RprFloatValue floatValue) {
				if(floatValue.Equals(0f)) {
					_targetNode.SetInput(_targetInput, _color0);
					return;
				}
				if(floatValue.Equals(1f)) {
					_targetNode.SetInput(_targetInput, _color1);
					return;
				}
			}
			_targetNode.SetInput(_targetInput, this);
		}
	}
}
