// Stand-in for the renderer's native uber-material extension API that the Engine calls as the
// static class Rprx. Written from the Engine's calls, not from any published product: its contexts
// and materials live in the same handle store as Rpr's objects (RprStandIn.cs); parameters are
// stored per material, and attachments to shapes and material-node inputs are recorded.
using System;
using static LANLETRA.ProRender.Engine.Core.RprStandIn;

namespace LANLETRA.ProRender.Engine.Core
{
    public static class Rprx
    {
        public enum MaterialType { UBER = 1 }

        public enum UberParameter
        {
            DIFFUSE_COLOR = 1, DIFFUSE_WEIGHT, DIFFUSE_ROUGHNESS, DIFFUSE_NORMAL,
            REFLECTION_COLOR, REFLECTION_WEIGHT, REFLECTION_ROUGHNESS, REFLECTION_ANISOTROPY,
            REFLECTION_ANISOTROPY_ROTATION, REFLECTION_MODE, REFLECTION_IOR, REFLECTION_NORMAL,
            REFRACTION_COLOR, REFRACTION_WEIGHT, REFRACTION_ROUGHNESS, REFRACTION_IOR, REFRACTION_NORMAL,
            REFRACTION_THIN_SURFACE, REFRACTION_ABSORPTION_COLOR, REFRACTION_ABSORPTION_DISTANCE, REFRACTION_CAUSTICS,
            COATING_COLOR, COATING_WEIGHT, COATING_ROUGHNESS, COATING_MODE, COATING_IOR, COATING_METALNESS, COATING_NORMAL,
            EMISSION_COLOR, EMISSION_WEIGHT, EMISSION_MODE,
            TRANSPARENCY,
            DISPLACEMENT,
            SSS_WEIGHT, SSS_SCATTER_COLOR, SSS_SCATTER_DISTANCE, SSS_SCATTER_DIRECTION, SSS_MULTISCATTER,
            BACKSCATTER_WEIGHT, BACKSCATTER_COLOR
        }

        public enum UberMaterialReflectionMode : uint { Pbr = 1, Metal }

        public enum UberMaterialCoatingMode : uint { Pbr = 1, Metal }

        public enum UberMaterialEmissionMode : uint { SingleSided = 1, DoubleSided }

        public enum Boolean : uint { False = 0, True = 1 }

        public static void CreateContext(IntPtr materialSystem, uint flags, out IntPtr xContext)
        {
            lock (Sync)
            {
                var system = Get<MaterialSystemObject>(materialSystem, nameof(CreateContext));
                xContext = Add(new XContextObject { System = system, Flags = flags });
            }
        }

        public static void DeleteContext(IntPtr xContext)
        {
            lock (Sync)
            {
                Get<XContextObject>(xContext, nameof(DeleteContext));
            }

            Delete(xContext, nameof(DeleteContext));
        }

        public static void CreateMaterial(IntPtr xContext, MaterialType type, out IntPtr material)
        {
            lock (Sync)
            {
                var x = Get<XContextObject>(xContext, nameof(CreateMaterial));
                if (!Enum.IsDefined(typeof(MaterialType), type))
                    throw Fail(Rpr.Status.ERROR_INVALID_PARAMETER, nameof(CreateMaterial), $"type {type}");
                material = Add(new UberMaterialObject { Context = x, Type = type });
            }
        }

        public static void MaterialDelete(IntPtr xContext, IntPtr material)
        {
            lock (Sync)
            {
                Get<XContextObject>(xContext, nameof(MaterialDelete));
                Get<UberMaterialObject>(material, nameof(MaterialDelete));
            }

            Delete(material, nameof(MaterialDelete));
        }

        public static void MaterialCommit(IntPtr xContext, IntPtr material) =>
            WithMaterial(xContext, material, m => m.Committed = true, nameof(MaterialCommit));

        /// <summary>Connects a material node to a parameter; IntPtr.Zero clears it.</summary>
        public static void MaterialSetParameterN(IntPtr xContext, IntPtr material, UberParameter parameter, IntPtr node)
        {
            lock (Sync)
            {
                var m = Material(xContext, material, parameter, nameof(MaterialSetParameterN));
                var n = GetOrNull<MaterialNodeObject>(node, nameof(MaterialSetParameterN));
                if (n == null)
                    m.Parameters.Remove(parameter);
                else
                    m.Parameters[parameter] = new NamedValue { Name = parameter.ToString(), Type = Rpr.ParameterType.NODE, Value = n };
                m.Committed = false;
            }
        }

        public static void MaterialSetParameterF(IntPtr xContext, IntPtr material, UberParameter parameter, float x, float y, float z, float w)
        {
            lock (Sync)
            {
                var m = Material(xContext, material, parameter, nameof(MaterialSetParameterF));
                m.Parameters[parameter] = new NamedValue { Name = parameter.ToString(), Type = Rpr.ParameterType.FLOAT4, Value = new[] { x, y, z, w } };
                m.Committed = false;
            }
        }

        public static void MaterialSetParameterU(IntPtr xContext, IntPtr material, UberParameter parameter, uint value)
        {
            lock (Sync)
            {
                var m = Material(xContext, material, parameter, nameof(MaterialSetParameterU));
                m.Parameters[parameter] = new NamedValue { Name = parameter.ToString(), Type = Rpr.ParameterType.UINT, Value = value };
                m.Committed = false;
            }
        }

        public static void ShapeAttachMaterial(IntPtr xContext, IntPtr shape, IntPtr material)
        {
            lock (Sync)
            {
                var m = Material(xContext, material, null, nameof(ShapeAttachMaterial));
                Get<ShapeObject>(shape, nameof(ShapeAttachMaterial)).UberMaterial = m;
            }
        }

        /// <summary>Removes the material from the shape if it is the one attached there.</summary>
        public static void ShapeDetachMaterial(IntPtr xContext, IntPtr shape, IntPtr material)
        {
            lock (Sync)
            {
                var m = Material(xContext, material, null, nameof(ShapeDetachMaterial));
                var s = Get<ShapeObject>(shape, nameof(ShapeDetachMaterial));
                if (s.UberMaterial == m) s.UberMaterial = null;
            }
        }

        /// <summary>Connects the material to a material-node input.</summary>
        public static void MaterialAttachMaterial(IntPtr xContext, IntPtr node, string input, IntPtr material)
        {
            lock (Sync)
            {
                var m = Material(xContext, material, null, nameof(MaterialAttachMaterial));
                Get<MaterialNodeObject>(node, nameof(MaterialAttachMaterial)).SetInput(input, Rpr.ParameterType.NODE, m, nameof(MaterialAttachMaterial));
            }
        }

        /// <summary>Clears the material-node input if it holds this material.</summary>
        public static void MaterialDetachMaterial(IntPtr xContext, IntPtr node, string input, IntPtr material)
        {
            lock (Sync)
            {
                var m = Material(xContext, material, null, nameof(MaterialDetachMaterial));
                var n = Get<MaterialNodeObject>(node, nameof(MaterialDetachMaterial));
                if (n.Inputs.Exists(p => p.Name == input && p.Value == m))
                    n.SetInput(input, Rpr.ParameterType.NODE, null, nameof(MaterialDetachMaterial));
            }
        }

        private static UberMaterialObject Material(IntPtr xContext, IntPtr material, UberParameter? parameter, string call)
        {
            var x = Get<XContextObject>(xContext, call);
            var m = Get<UberMaterialObject>(material, call);
            if (m.Context != x)
                throw Fail(Rpr.Status.ERROR_INVALID_PARAMETER, call, "material of another extension context");
            if (parameter.HasValue && !Enum.IsDefined(typeof(UberParameter), parameter.Value))
                throw Fail(Rpr.Status.ERROR_INVALID_PARAMETER, call, $"parameter {parameter}");
            return m;
        }

        private static void WithMaterial(IntPtr xContext, IntPtr material, Action<UberMaterialObject> action, string call)
        {
            lock (Sync)
            {
                action(Material(xContext, material, null, call));
            }
        }
    }
}
