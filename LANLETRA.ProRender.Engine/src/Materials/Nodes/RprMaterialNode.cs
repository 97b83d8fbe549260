/*
 * Base wrapper for a native material node. The constructor asks the material system to create the
 * node and keeps its handle. An input is set by handing an RprValue to SetInput, and the value
 * then writes itself onto the node under the input's name. Uber materials register with the node,
 * and Dispose detaches each one before releasing the node. LogInfo reads the node's type and each
 * input's name, type and value back from the native side for logging.
 */
using LANLETRA.ProRender.Engine.Core;
using static LANLETRA.ProRender.Engine.Core.Rpr;
using LANLETRA.ProRender.Engine.Materials.Nodes.Values;
using LANLETRA.ProRender.Framework.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace LANLETRA.ProRender.Engine.Materials.Nodes {
	public class RprMaterialNode : RprObject {
		public const string Color = "color";
		public const string Color0 = "color0";
		public const string Color1 = "color1";
		public const string Normal = "normal";
		public const string Uv = "uv";
		public const string Ior = "ior";
		public const string Roughness = "roughness";
		public const string Reflectance = "reflectance";
		public const string Weight = "weight";
		public const string Value = "value";
		public const string Origin = "origin";
		public const string ZAxis = "zaxis";
		public const string XAxis = "xaxis";
		public const string UvType = "uv_type";
		public const string UvScale = "uv_scale";
		public const string Threshold = "threshold";
		public const string FrontFace = "frontface";
		public const string BackFace = "backface";

		/// <summary>
		/// Uber materials that registered through AttachUberMaterial and have not yet called
		/// DetachUberMaterial.
		/// </summary>
		private HashSet<RprUberMaterial> _attachedUberMaterials = new HashSet<RprUberMaterial>();

		public MaterialNodeType Type { get; }

		public RprMaterialNode(RprMaterialSystem system, MaterialNodeType type) {
			Type = type;
			Rpr.MaterialSystemCreateNode(system.Ptr, type, out _ptr);
		}

		public RprMaterialNode(RprMaterialSystem system, MaterialNodeType type, RprValue color) : this(system, type) {
			SetInput(Color, color);
		}

		public override void Dispose() {
			// The loop walks a copy, so detaching can change the set without breaking the
			// enumeration.
			foreach(RprUberMaterial mat in _attachedUberMaterials.ToList()) {
				mat.DetachFromMaterialNode(this);
			}
			base.Dispose();
		}

		/// <summary>
		/// Lets a node be passed wherever an RprValue is expected. A null node becomes a null
		/// value, which SetInput then ignores.
		/// </summary>
		public static implicit operator RprValue(RprMaterialNode node) {
			return node != null ? node.ToValue() : null;
		}

		/// <summary>
		/// A null value leaves the input untouched, so optional constructor arguments can simply be
		/// skipped. The method is virtual so subclasses can track what they receive.
		/// </summary>
		public virtual void SetInput(string input, RprValue value) {
			if(value == null) {
				return;
			}
			value.Apply(this, input);
		}

		/// <summary>
		/// Key-based form of SetInput, with the same null rule.
		/// </summary>
		public void SetInput(MaterialInput input, RprValue value) {
			if(value == null) {
				return;
			}
			value.Apply(this, input);
		}
		public void SetColor(RprValue value) {
			SetInput(Color, value);
		}

		public void SetColor0(RprValue value) {
			SetInput(Color0, value);
		}

		/// <summary>
		/// Alpha defaults to 0 here.
		/// </summary>
		public void SetColor0(float r, float g, float b, float a = 0f) {
			SetColor0(new RprFloatValue(r, g, b, a));
		}

		public void SetColor1(RprValue value) {
			SetInput(Color1, value);
		}

		public void SetColor1(float r, float g, float b, float a = 0f) {
			SetColor1(new RprFloatValue(r, g, b, a));
		}

		public void SetNormal(RprValue value) {
			SetInput(Normal, value);
		}

		public void SetUv(RprValue value) {
			SetInput(Uv, value);
		}

		public void SetIor(RprValue value) {
			SetInput(Ior, value);
		}

		public void SetRoughness(RprValue value) {
			SetInput(Roughness, value);
		}

		/// <summary>
		/// The scalar is broadcast to r, g and b, with w set to 1.
		/// </summary>
		public void SetRoughness(float value) {
			SetRoughness(new RprFloatValue(value, value, value, 1f));
		}

		public void SetReflectance(RprValue value) {
			SetInput(Reflectance, value);
		}

		public void SetReflectance(float value) {
			SetReflectance(new RprFloatValue(value, value, value, 1f));
		}

		public void SetWeight(RprValue value) {
			SetInput(Weight, value);
		}

		public void SetWeight(float value) {
			SetWeight(new RprFloatValue(value, value, value, 1f));
		}

		public void SetValue(RprValue value) {
			SetInput(Value, value);
		}

		/// <summary>
		/// Does nothing by default. RprNodeValue calls it when this node is connected to another
		/// node's input, so a subclass can learn which node consumes it.
		/// </summary>
		public virtual void SetTarget(RprMaterialNode target, string input) {
		}

		/// <summary>
		/// Each call returns a new wrapper around the same node.
		/// </summary>
		public RprValue ToValue() {
			return new RprNodeValue(this);
		}

		public void AttachUberMaterial(RprUberMaterial material) {
			_attachedUberMaterials.Add(material);
		}

		public void DetachUberMaterial(RprUberMaterial material) {
			_attachedUberMaterials.Remove(material);
		}

		public unsafe void LogInfo(string nodeName) {
			Log.Info(nodeName, true);
			Log.Info("-----------------------------------------------------------------------------", true);
			// Single-element arrays are pinned with fixed so the native call can write straight
			// into them.
			long[] inputCount = new long[1];
			uint[] nodeType = new uint[1];
			fixed(uint* fixedData = &nodeType[0]) {
				Rpr.MaterialNodeGetInfo(Ptr, MaterialNodeInfo.TYPE, sizeof(uint), new IntPtr(fixedData), out _);
			}
			Log.Info("type | " + ((MaterialNodeType)nodeType[0]), true);
			fixed(long* fixedData = &inputCount[0]) {
				Rpr.MaterialNodeGetInfo(Ptr, MaterialNodeInfo.INPUT_COUNT, sizeof(long), new IntPtr(fixedData), out _);
			}
			for(int paramIndex = 0; paramIndex < inputCount[0]; ++paramIndex) {
				String paramName = GetStringParameterInfo(Ptr, paramIndex, MaterialNodeInput.NAME_STRING);
				ParameterType paramType = (ParameterType)GetUintParameterInfo(Ptr, paramIndex, MaterialNodeInput.TYPE);
				String paramValue = null;
				// Input types not listed here leave paramValue null, and those inputs are not
				// logged.
				switch(paramType) {
					case ParameterType.UINT:
						paramValue = GetUintParameterInfo(Ptr, paramIndex, MaterialNodeInput.VALUE).ToString();
						break;
					case ParameterType.FLOAT:
					case ParameterType.FLOAT2:
					case ParameterType.FLOAT3:
					case ParameterType.FLOAT4:
						paramValue = GetFloatParameterInfo(Ptr, paramIndex, MaterialNodeInput.VALUE);
						break;
					case ParameterType.STRING:
						paramValue = GetStringParameterInfo(Ptr, paramIndex, MaterialNodeInput.VALUE);
						break;
				}
				if(paramValue != null) {
					Log.Info(paramName + " | " + paramType + " | " + paramValue, true);
				}
			}
		}

		/// <summary>
		/// Uses two calls: the first passes size 0 to learn the byte length, and the second fills a
		/// buffer of that size, which is read as an ANSI string. The finally block frees the buffer
		/// on success or on an exception.
		/// </summary>
		private static string GetStringParameterInfo(IntPtr context, int paramIndex, MaterialNodeInput paramInfo) {
			IntPtr ptr = IntPtr.Zero;
			try {
				//first get data length
				Rpr.MaterialNodeGetInputInfo(context, paramIndex, paramInfo, 0, IntPtr.Zero, out long dataLength);
				ptr = Marshal.AllocHGlobal((int)dataLength);
				Rpr.MaterialNodeGetInputInfo(context, paramIndex, paramInfo, dataLength, ptr, out dataLength);
				return Marshal.PtrToStringAnsi(ptr);
			} catch {
				throw;
			} finally {
				if(ptr != IntPtr.Zero) {
					Marshal.FreeHGlobal(ptr);
				}
			}
		}

		private unsafe uint GetUintParameterInfo(IntPtr context, int paramIndex, MaterialNodeInput paramInfo) {
			uint[] data = new uint[1];
			fixed(uint* fixedData = &data[0]) {
				Rpr.MaterialNodeGetInputInfo(context, paramIndex, paramInfo, sizeof(uint), new IntPtr(fixedData), out _);
			}
			return data[0];
		}

		/// <summary>
		/// Always reads into a four-float buffer and joins all four entries. Entries the native
		/// call does not fill stay 0, so a FLOAT2 of (0.5, 2) logs as "0.5,2,0,0".
		/// </summary>
		private unsafe String GetFloatParameterInfo(IntPtr context, int paramIndex, MaterialNodeInput paramInfo) {
			float[] data = new float[4];
			long dataLength;
			fixed(float* fixedData = &data[0]) {
				Rpr.MaterialNodeGetInputInfo(context, paramIndex, paramInfo, 0, IntPtr.Zero, out dataLength);
				Rpr.MaterialNodeGetInputInfo(context, paramIndex, paramInfo, dataLength, new IntPtr(fixedData), out dataLength);
			}
			return String.Join(",", data);
		}
	}
}
