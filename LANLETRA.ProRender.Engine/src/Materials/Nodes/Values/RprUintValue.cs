/*
 * Holds one unsigned number and writes it, unchanged, to either a named node input or an uber
 * material parameter through the matching native unsigned call.
 */
using LANLETRA.ProRender.Engine.Core;
using static LANLETRA.ProRender.Engine.Core.Rpr;
using static LANLETRA.ProRender.Engine.Core.Rprx;
using LANLETRA.ProRender.Framework.Extensions;
using System;

namespace LANLETRA.ProRender.Engine.Materials.Nodes.Values {
	public class RprUintValue : RprValue {

		private uint Value { get; }

		public RprUintValue(uint value) {
			Value = value;
		}

		/// <summary>
		/// Enums are converted to their unsigned numeric value.
		/// </summary>
		public RprUintValue(Enum value) : this(value.ToUInt()) {
		}

		/// <summary>
		/// Operators, lookup kinds and coordinate types, given as enums, reach nodes this way.
		/// </summary>
		public override void Apply(RprMaterialNode target, string input) {
			Rpr.MaterialNodeSetInputU(target.Ptr, input, Value);
		}

		public override void Apply(RprUberMaterial target, UberParameter parameter) {
			Rprx.MaterialSetParameterU(target.XPtr, target.Ptr, parameter, Value);
		}
	}
}
